// Static classes that the generator imports with `using static`; the helpers it calls live on
// ProjectBuilder itself.
namespace VelsaLia.SystemTools
{
    public static class SystemTools
    {
    }

    public static class XmlTools
    {
    }

    public static class EncryptionTools
    {
    }
}
