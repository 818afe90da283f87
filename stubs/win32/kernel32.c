/* Stands in for Windows' kernel32.dll: the program has no console window. */
void *GetConsoleWindow(void) { return 0; }
