/* Stand-in for Windows' user32 library on a machine without Windows: only GetSystemMetrics,
   which ResolutionMobiGlassService calls for the primary screen's size. It answers a
   2560x1440 primary screen (SM_CXSCREEN = 0, SM_CYSCREEN = 1) and 0 for any other index.
   Build: gcc -shared -fPIC -o libuser32.so user32.c */
int GetSystemMetrics(int index)
{
    return index == 0 ? 2560 : index == 1 ? 1440 : 0;
}
