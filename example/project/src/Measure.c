int measure(void) { return 0; }
