/*
 * Static folder and filter settings trace listeners read to watch configuration changes.
 */
namespace Dorneno.ErrorHandling
{
    public class DynamicLoader     
    {
        static public string ConfigFilePath = string.Empty;
        static public string Extension =string.Empty;

       public DynamicLoader()
       {
       }
    }
}
