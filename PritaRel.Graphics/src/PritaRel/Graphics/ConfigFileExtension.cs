/*
 * Lists the two configuration file formats, XML and JSON, with fixed numeric values.
 */
namespace PritaRel.Graphics
{
    public enum ConfigFileExtension
    {
        XML = 0,
        JSON = 1
    }
}
