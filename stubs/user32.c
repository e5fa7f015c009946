/* Stand-in for Windows' user32.dll under Mono (built as libuser32.so beside the launcher):
   the title-bar drag's two calls. There is no Windows move loop here, so they do nothing. */
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, int wParam, int lParam) { return 0; }
