namespace MauiOrder
{
    public enum BarcodeType { Unknown, Location, SangCode, BarCode, Invoice }

    public static class BarcodeParser
    {
        public static BarcodeType Parse(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
                return BarcodeType.Unknown;

            barcode = barcode.Trim();
            int len = barcode.Length;
            bool allDigit = barcode.All(char.IsDigit);

            // 보관위치: 11자리 "00-00-00-00" 또는 8자리 숫자
            if (len == 11 && barcode.Contains('-') && barcode.Replace("-", "").All(char.IsDigit))
                return BarcodeType.Location;

            if (len == 8 && allDigit)
                return BarcodeType.Location;

            // 상품바코드: 5자리 (00000~99999)
            if (len == 5 && allDigit)
                return BarcodeType.SangCode;

            // 나머지는 송장번호
            return BarcodeType.Invoice;
        }

        public static string NormalizeLocation(string barcode)
        {
            if (barcode.Length == 11 && barcode.Contains('-'))
                return barcode.Replace("-", "");

            // 60000010 → 60-00-00-10
            if (barcode.Length == 8 && barcode.All(char.IsDigit))
                return $"{barcode[..2]}-{barcode[2..4]}-{barcode[4..6]}-{barcode[6..8]}";

            return barcode;
        }
    }
}
