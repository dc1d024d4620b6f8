def analyze(values): return sum(values) / len(values)
