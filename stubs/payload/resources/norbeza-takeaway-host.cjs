// Stand-in for the POS application's host script, which is not part of this project.
