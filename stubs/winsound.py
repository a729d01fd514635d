"""Stand-in for Windows' winsound module, empty: only the launcher's interpreter check imports it."""
