@rem Stand-in for Mola-Sunucu.cmd, which starts Mola's server (another program, not in this repository).
@exit /b 0
