/* Stand-in for Windows' user32.dll under Mono: GetForegroundWindow, used by
   X509Certificate2Helper.GetCertificate as the picker's parent window. There is no window here. */
void *GetForegroundWindow(void)
{
    return 0;
}
