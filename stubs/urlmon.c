/* Stand-in for Windows' urlmon.dll, which these machines lack: stLicensesServiceClient calls
 * UrlMkSetSessionOption to give the browser panel its User-Agent. There is no Internet Explorer
 * session here to set it on, so the call succeeds and does nothing. Built into liburlmon.so
 * beside the assembly, where Mono looks for "urlmon.dll". */
int UrlMkSetSessionOption(int option, const char *buffer, int length, int reserved)
{
    (void)option; (void)buffer; (void)length; (void)reserved;
    return 0; /* S_OK */
}
