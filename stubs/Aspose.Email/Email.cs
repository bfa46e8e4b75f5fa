// Stand-in for the Aspose.Email library (licence and save options): see README.md.
namespace Aspose.Email
{
    /// <summary>The stand-in takes no licence, so setting one always fails.</summary>
    public class License
    {
        public void SetLicense(Stream stream) =>
            throw new InvalidOperationException("The Aspose.Email stand-in takes no licence.");
    }

    public class SaveOptions
    {
        public static SaveOptions DefaultMsgUnicode { get; } = new SaveOptions();
    }
}
