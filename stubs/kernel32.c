/* Stand-in for Windows' kernel32.dll off Windows: only SetErrorMode, which keeps
   the process's error mode and returns the one it had before. */
static int error_mode;

int SetErrorMode(int mode)
{
    int old = error_mode;
    error_mode = mode;
    return old;
}
