/*
 * Barcode formats a ProductBarcode can declare. Unknown is 0, so it is the default value.
 */
namespace Belrorel.Pos.Domain.Common;

public enum BarcodeSymbology
{
    Unknown = 0,
    Ean8 = 1,
    Ean13 = 2,
    Upca = 3,
    Upce = 4,
    Code39 = 5,
    Code128 = 6,
    QrCode = 7,
    DataMatrix = 8,
    Pdf417 = 9,
    Itf14 = 10,
}
