@rem Stand-in for Mola-Durdur.cmd, which stops Mola's server (another program, not in this repository).
@exit /b 0
