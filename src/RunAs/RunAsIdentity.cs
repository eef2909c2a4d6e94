namespace DigitalCertificateTester.RunAs
{
    /// <summary>
    /// The accounts a job can run under, in the order of the window's "Run the test as" list.
    /// </summary>
    internal enum RunAsIdentity
    {
        Current,
        User,
        LocalSystem,
        NetworkService,
        LocalService
    }
}
