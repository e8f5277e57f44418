namespace ZalreRia.BritezaHardwareService
{
    class Program
    {
        static void Main()
        {
            // The constructor runs the certificate check.
            new PartnerWindowWatchdog().CheckDriver();
        }
    }
}
