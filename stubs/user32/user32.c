/* Stand-in for Windows' user32, for running the device code off Windows, where no window of
 * another program can be found or shown. Built as libuser32.dll.so, the name .NET looks for
 * when asked for user32.dll. */

void *FindWindow(const char *className, const char *windowName)
{
    return 0;
}

int ShowWindow(void *handle, int command)
{
    return 0;
}
