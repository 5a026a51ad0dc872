// Stand-in for Mola's server (another program, not in this repository). The installer copies it
// and checks that it is there.
