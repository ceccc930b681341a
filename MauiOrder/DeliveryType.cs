namespace MauiOrder
{
    public static class DeliveryType
    {
        public static string GetName(string code) => code switch
        {
            "101" => "경동택배(대)",
            "102" => "대신화물",
            "201" => "CJ택배",
            "202" => "우체국",
            "211" => "경동택배(소)",
            "301" => "용달배송",
            "302" => "자체배송",
            "400" => "주문제작",
            _ => "알수없음"
        };

        public static bool NeedInvoice(string code) =>
            code is "101" or "102" or "201" or "202" or "211";
    }
}
