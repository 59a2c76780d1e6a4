// Stand-in for the host framework's service locator contract.
namespace NationalInstruments.Core.Web
{
    /// <summary>
    /// Gives the port on which the http service locator answers.
    /// </summary>
    public interface IHttpServiceLocatorPortProvider
    {
        int Port { get; }
    }
}
