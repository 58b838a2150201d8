namespace BRIVABEX.ClientPC.ViewModels
{
    /// <summary>
    /// The root view model, shown first by the bootstrapper.
    /// </summary>
    public interface IShell
    {
    }
}
