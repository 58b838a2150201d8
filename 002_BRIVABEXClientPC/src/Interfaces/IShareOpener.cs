/*
 * Contract for opening a share given as an untyped object argument.
 */
namespace BRIVABEX.ClientPC.Interfaces
{
    public interface IShareOpener
    {
        void OpenShare(object shareObject);
    }
}
