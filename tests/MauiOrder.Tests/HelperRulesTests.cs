using System.Text;
using MauiOrder;
using Xunit;

namespace MauiOrder.Tests;

// Job 19: the shared helpers that the protocol, the screens and the scanner rules rest on.
public class CalrirenTests
{
    static CalrirenTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    [Fact]
    public void EncryptDecrypt_RoundTripsKoreanTextWithTheSharedKey()
    {
        string key = Calriren.FromBase64("MQAyADMANAA=");
        string text = "NAME\u0011login\u0011STORAGE\u0011OK\u0011관리자\u0012창고";
        string enc = Calriren.Encrypt(text, key);

        Assert.DoesNotContain("관리자", enc);
        Assert.Equal(text, Calriren.Decrypt(enc, key));
        Assert.NotEqual(text, Calriren.Decrypt(enc, "9999"));
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData("  ", "")]
    [InlineData("1234567", "1,234,567")]
    [InlineData("1,234.5678", "1,234.568")]
    public void CalrirenFormat_GroupsThousandsAndRoundsToThreeDecimals(string? input, string expected)
        => Assert.Equal(expected, Calriren.CalrirenFormat(input));

    [Fact]
    public void Int32_TreatsNullAndEmptyAsZeroAndRejectsText()
    {
        Assert.Equal(0, Calriren.Int32(DBNull.Value));
        Assert.Equal(0, Calriren.Int32(""));
        Assert.Equal(-42, Calriren.Int32("-42"));
        Assert.Throws<FormatException>(() => Calriren.Int32("4x"));
    }

    [Theory]
    [InlineData(null, 0)]
    [InlineData(" 1,234.5 ", 1234.5)]
    [InlineData("없음", 0)]
    public void CalrirenVal_ParsesInvariantNumbersAndFallsBackToZero(object? input, double expected)
        => Assert.Equal((decimal)expected, Calriren.CalrirenVal(input));

    [Fact]
    public void MonthEnds_FollowLeapYearsAndYearEnd()
    {
        Assert.Equal("2024-02-29", Calriren.LastDay(new DateTime(2024, 2, 10)));
        Assert.Equal(new DateTime(2023, 12, 31), Calriren.LastDate(new DateTime(2023, 12, 1)));
    }

    [Theory]
    [InlineData(25, "Z")]
    [InlineData(26, "AA")]
    public void ABC_NamesSpreadsheetColumns(int index, string expected)
        => Assert.Equal(expected, Calriren.ABC(index));
}

public class BarcodeParserTests
{
    [Theory]
    [InlineData("", BarcodeType.Unknown)]
    [InlineData("60-00-00-10", BarcodeType.Location)]
    [InlineData("60000010", BarcodeType.Location)]
    [InlineData(" 00123 ", BarcodeType.SangCode)]
    [InlineData("1234A", BarcodeType.Invoice)]
    [InlineData("60-00-00-1A", BarcodeType.Invoice)]
    [InlineData("880123456789", BarcodeType.Invoice)]
    public void Parse_TellsLocationProductAndWaybill(string code, BarcodeType expected)
        => Assert.Equal(expected, BarcodeParser.Parse(code));

    [Theory]
    [InlineData("60-00-00-10", "60000010")]
    [InlineData("60000010", "60-00-00-10")]
    [InlineData("6000A010", "6000A010")]
    public void NormalizeLocation_SwitchesBetweenTheTwoForms(string code, string expected)
        => Assert.Equal(expected, BarcodeParser.NormalizeLocation(code));
}

public class DeliveryTypeTests
{
    [Theory]
    [InlineData("101", "경동택배(대)", true)]
    [InlineData("202", "우체국", true)]
    [InlineData("211", "경동택배(소)", true)]
    [InlineData("301", "용달배송", false)]
    [InlineData("400", "주문제작", false)]
    [InlineData("999", "알수없음", false)]
    public void CarrierName_AndWhetherAWaybillIsNeeded(string code, string name, bool needInvoice)
    {
        Assert.Equal(name, DeliveryType.GetName(code));
        Assert.Equal(needInvoice, DeliveryType.NeedInvoice(code));
    }
}
