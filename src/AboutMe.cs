/*
 * Exposes, through reflection, the assembly holding these file storage types.
 */
using System.Reflection;

namespace PelleLix.FileStorage
{
    public class AboutMe
    {
        public static Assembly Assembly => typeof(AboutMe).GetTypeInfo().Assembly;
    }
}
