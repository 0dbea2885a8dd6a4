/*
 * Barcode scanning contract returning scanned text and exposing the last scanned tag.
 */
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Services.Interfaces
{
    public interface IBarcodeService
    {
        string LastScannedTag { get; }

        Task<string> ScanBarcode();
    }
}
