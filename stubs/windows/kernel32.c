/*
 * Stand-in for Windows' kernel32.dll, for the tests on Linux: built as a file named kernel32.dll
 * beside the test assembly, it exports the console code page setters CliHelper calls. Linux
 * consoles have no code pages, so both report success.
 */
int SetConsoleOutputCP(unsigned int codePage)
{
	(void)codePage;
	return 1;
}

int SetConsoleCP(unsigned int codePage)
{
	(void)codePage;
	return 1;
}
