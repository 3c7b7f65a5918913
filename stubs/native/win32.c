/* Stand-in for the few user32.dll / shell32.dll functions the programs reach under Mono.
 * There is no Windows shell to notify, and WinForms' Activate already raises the window,
 * so each one only reports success. */
int AllowSetForegroundWindow(int pid) { return 1; }
int SetForegroundWindow(void *h) { return 1; }
void SHChangeNotify(int eventId, int flags, void *item1, void *item2) { }
