/*
 * Scans a barcode with the ZXing mobile scanner and records the cleaned text both on this service
 * and on the shared FreedomContext. A null scan result returns null and leaves the previous tag
 * unchanged.
 */
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Services.Interfaces;
using System;
using CyvoTro.Freedom.Data;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Services.Implementation
{
    class BarcodeService : IBarcodeService
    {
        private readonly ILoggingService _loggingService;
        private readonly FreedomContext _freedomContext;

        public BarcodeService(
            ILoggingService loggingService,
            FreedomContext freedomContext
            )
        {
            _loggingService = loggingService;
            _freedomContext = freedomContext;
        }

        public string LastScannedTag { get; set; }

        public async Task<string> ScanBarcode()
        {
            var scanner = new ZXing.Mobile.MobileBarcodeScanner();

            var result = await scanner.Scan();

            if(null == result)
            {
                return null;
            }
            else
            {
                // Every asterisk is removed; for example, scanned text *A123* becomes A123.
                LastScannedTag = result.Text.Replace("*", "");
                _loggingService.Info($"Scanned barcode '{LastScannedTag}'");
                _freedomContext.LastScannedTag = LastScannedTag;
                return LastScannedTag;
            }
        }
    }
}
