/*
 * Declares a parameterless callback delegate and an AddRef/Release interface taking site strings.
 */
namespace PelneZo.Models
{
    public delegate void RefCounterReleasedDelegate();

    public interface ILockable
    {
        int AddRef(string site);
        int Release(string site);
    }
}
