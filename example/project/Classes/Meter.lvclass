Member=Read.vi
