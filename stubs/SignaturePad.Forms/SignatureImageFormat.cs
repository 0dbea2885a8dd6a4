// Stands in for SignaturePad.Forms' SignatureImageFormat: the encoding of a signature image.
namespace SignaturePad.Forms
{
    public enum SignatureImageFormat
    {
        Png,
    }
}
