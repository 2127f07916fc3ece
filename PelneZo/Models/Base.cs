/*
 * Lets derived classes prefix text with the calling member's name, giving for example
 * "UpdateStarts: ".
 */
using System.Runtime.CompilerServices;


namespace PelneZo.Models
{
    public abstract class Base
    {
        protected static string FN([CallerMemberName] string funcName = "")
        {
            return funcName + ": ";
        }
    }
}
