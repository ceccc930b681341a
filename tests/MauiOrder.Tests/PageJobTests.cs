using CommunityToolkit.Mvvm.Messaging;
using MauiOrder.ViewModels;
using MauiOrder.Views;
using Xunit;

namespace MauiOrder.Tests;

/// <summary>Rows of the tests' own: order T1 with two waybills and three lines, products 11 and 12.</summary>
internal static class Rows
{
    public static void Order(ServerFixture fx, string day = "2031-05-05")
    {
        var db = fx.Server;
        db.Execute("insert into sag1 values ('Q1', '시험')");
        db.Execute("insert into gere values (32, '쿠팡')");
        db.Execute("insert into ord values ('T1', 1, $day || ' 09:00', '장보고', '010', '왕건', '011', '해남', 32, '빠른배송')", ("$day", day));
        db.Execute("insert into ordbg values (1, 'Q1', 'T1', $day, '777000111', 2, '', '', '', '')", ("$day", day));
        db.Execute("insert into ordbg values (2, 'Q1', 'T1', $day, '777000222', 1, '', '', '', '')", ("$day", day));
        db.Execute("insert into evmelio values ('T1K', 'T1', '201', 0, 4)");
        db.Execute("insert into osp values ('T1K', 1, 11, 3, 0, 1)");
        db.Execute("insert into osp values ('T1K', 2, 12, 1, 0, 1)");
        db.Execute("insert into osp values ('T1K', 3, 12, 5, 0, 2)");
        db.Execute("insert into sang values (11, '가위', '대', '개', 900, '8800000000111', '10', 1, 2, 3, 0.1, '')");
        db.Execute("insert into sang values (12, '풀', '소', '개', 300, '8800000000128', '50', 1, 1, 1, 0.05, '메모')");
        db.Execute("insert into sangc values (11, 4, '21-01-01-01', 30, 5)");
        db.Execute("insert into sangc values (12, 4, '21-01-02-01', 7, 0)");
        db.Execute("insert into location values ('21-01-01-01', 11, 2400, 1200)");
        db.Execute("insert into location values ('21-01-02-01', 11, 600, 300)");
    }

    public static long Pck(ServerFixture fx, int sn) => (long)fx.Db("select pck from osp where okey = 'T1K' and sn = $sn", ("$sn", sn))!;
}

// Job 5: orders.
public class OrderScreenTests
{
    [Fact]
    public async Task Orders_CategoriesDayPagesAndPick()
    {
        await using var fx = await ServerFixture.StartAsync();
        Rows.Order(fx);
        for (int i = 0; i < 54; i++)
            fx.Server.Execute("insert into ord values ('P' || $n, 1, '2031-05-06 10:' || $n, '고객' || $i, '', '수취' || $i, '', '', 30, '')",
                ("$n", i.ToString("00")), ("$i", i));
        fx.Server.Execute("insert into ord values ('P99', 2, '2031-05-06 11:00', '취소고객', '', '', '', '', 30, '')");
        var vm = await fx.Open<OrderViewModel>("OrderPage");
        await fx.App.Until(() => vm.SaguList.Any(c => c.Display == "Q1.시험"));

        await fx.App.Run(() => vm.SelectedDate = new DateTime(2031, 5, 6));
        await fx.App.Until(() => vm.Orders.Count == 50);
        await fx.App.Run(() => vm.LoadMoreCommand.Execute(null));
        await fx.App.Until(() => vm.Orders.Count == 54);
        Assert.Equal("총 54건 (모두 표시)", vm.StatusMsg);
        await fx.App.Run(() => { vm.IsAllGu = true; vm.SearchCommand.Execute(null); });
        await fx.App.Until(() => vm.Orders.Count == 50);
        await fx.App.Run(() => vm.LoadMoreCommand.Execute(null));
        await fx.App.Until(() => vm.Orders.Count == 55);

        // A day picked while the last search is still unanswered lists that day alone.
        await fx.App.Run(() => { vm.SearchCommand.Execute(null); vm.SelectedSagu = vm.SaguList.First(c => c.Gcode == "Q1"); vm.SelectedDate = new DateTime(2031, 5, 5); });
        await fx.App.Until(() => vm.Orders.Count == 1);
        var row = vm.Orders[0];
        Assert.Equal(new[] { "장보고", "쿠팡", "주문일 2031-05-05 09:00", "수취인 왕건" },
            (await fx.TemplateTexts(row)).Take(4));

        await fx.App.Run(() => vm.SelectOrderCommand.ExecuteAsync(row));
        await fx.App.Until(() => fx.App.CurrentPage is InvoicePage);
        Assert.Equal("T1", await fx.App.Run(() => ((InvoiceViewModel)fx.App.CurrentPage.BindingContext).Xkey));
    }
}

// Job 6: invoice and packing check.
public class InvoiceScreenTests
{
    [Fact]
    public async Task Invoice_ListsFiltersAndPackingCheck()
    {
        await using var fx = await ServerFixture.StartAsync();
        Rows.Order(fx);
        var vm = await fx.Open<InvoiceViewModel>("InvoicePage?xkey=T1");
        await fx.App.Until(() => vm.OrderInfo.Count == 1 && vm.Invoices.Count == 2 && vm.EvmelioList.Count == 3);
        Assert.Contains("장보고", await fx.TemplateTexts(vm.OrderInfo[0]));
        Assert.Contains("777000222", await fx.TemplateTexts(vm.Invoices[1]));
        var line = vm.EvmelioList.First(r => r.Scode == 11);
        Assert.Contains("가위", await fx.TemplateTexts(line));

        await fx.App.Run(() => vm.SelectInvoiceCommand.Execute(vm.Invoices.First(i => i.No1 == 2)));
        await fx.App.Until(() => vm.EvmelioList.Count == 1);

        await fx.Enter("운송장번호 또는 바코드 스캔", "777000111.1");
        await fx.App.Until(() => vm.No1Filter == 1 && vm.EvmelioList.Count == 2);
        await fx.Enter("운송장번호 또는 바코드 스캔", "00011");
        await fx.App.Until(() => vm.StatusMsg == "포장 확인 완료");
        Assert.Equal(2, Rows.Pck(fx, 1));
        Assert.Equal(0, Rows.Pck(fx, 2));

        await fx.Enter("운송장번호 또는 바코드 스캔", "  ");
        Assert.Equal("입력값 없음", vm.StatusMsg);
    }

    [Fact]
    public async Task Invoice_ProductScanBeforeWaybill_AsksForWaybill()
    {
        await using var fx = await ServerFixture.StartAsync();
        Rows.Order(fx);
        var vm = await fx.Open<InvoiceViewModel>("InvoicePage?xkey=T1");
        await fx.App.Until(() => vm.EvmelioList.Count == 3);
        await fx.Enter("운송장번호 또는 바코드 스캔", "00012");
        Assert.Equal("송장을 먼저 선택하세요", vm.StatusMsg);
        Assert.Equal(0, Rows.Pck(fx, 2));
    }
}

// Job 7: loading.
public class LoadingScreenTests
{
    [Fact]
    public async Task Loading_WaybillMarksLinesLoadedAndShowsOrder()
    {
        await using var fx = await ServerFixture.StartAsync();
        Rows.Order(fx);
        var vm = await fx.Open<OrderLoadingViewModel>("OrderLoadingPage");
        await fx.Enter("운송장번호 또는 바코드 스캔", "777000111");
        await fx.App.Until(() => vm.Xkey == "T1" && vm.OrderInfo.Count == 1 && vm.EvmelioList.Count == 2);
        Assert.Equal((3L, 3L, 0L), (Rows.Pck(fx, 1), Rows.Pck(fx, 2), Rows.Pck(fx, 3)));
        Assert.Contains("777000111", await fx.TemplateTexts(vm.Invoices[0]));

        await fx.App.Run(() => vm.SelectOrderInfoCommand.Execute(vm.OrderInfo[0]));
        await fx.App.Until(() => vm.Invoices.Count == 2);

        await fx.Enter("운송장번호 또는 바코드 스캔", "");
        Assert.Equal("입력값 없음", vm.StatusMsg);
    }
}

// Job 8: product lookup.
public class ProductScreenTests
{
    [Fact]
    public async Task Product_CodeBarcodeNameSearchKeypadAndImageDownload()
    {
        await using var fx = await ServerFixture.StartAsync();
        Rows.Order(fx);
        byte[] picture = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Combine(fx.Server.FilesDir, "s00012_m000.jpg"), picture);
        var vm = await fx.Open<OrderProductViewModel>("OrderProductPage");
        const string entry = "상품코드(5자리) 또는 바코드 스캔";

        await fx.Enter(entry, "00011");
        await fx.App.Until(() => vm.ProductName == "가위" && vm.ProductJum == "900");
        await fx.Enter(entry, "8800000000128");
        await fx.App.Until(() => vm.ProductName == "풀" && vm.ProductBigo == "메모");
        Assert.True(vm.NoImage);

        await fx.App.Run(() => { vm.SearchText = "가"; vm.SearchByNameCommand.Execute(null); });
        await fx.App.Until(() => vm.Products.Any(p => p.Name == "가위"));
        await fx.App.Run(() => vm.SelectProductCommand.Execute(vm.Products.First(p => p.Name == "가위")));
        await fx.App.Until(() => vm.ProductName == "가위");

        foreach (var key in new[] { "0", "0", "0", "1", "3", "⌫", "2", "ENT" })
            await fx.App.Run(() => vm.KeypadCommand.Execute(key));
        await fx.App.Until(() => vm.ProductName == "풀");

        await fx.App.Run(() => vm.DownloadImageCommand.Execute(null));
        await fx.App.Until(() => vm.HasImage && vm.StatusMsg == "다운로드 완료: s00012_m000");
        Assert.Equal(picture, File.ReadAllBytes(Lorroren.GetSangImagePath("s00012_m000")));
    }

    [Fact]
    public async Task Product_PhotoWithoutProduct_AsksForLookupFirst()
    {
        await using var fx = await ServerFixture.StartAsync();
        var vm = await fx.Open<OrderProductViewModel>("OrderProductPage");
        await fx.App.Run(() => vm.TakePhotoCommand.ExecuteAsync(null));
        Assert.Equal("상품 코드를 먼저 조회하세요.", (await fx.App.NextAlert()).Message);
    }
}

// Job 9: storage locations.
public class StorageScreenTests
{
    [Fact]
    public async Task Storage_LocationProductsAssignDeleteAndMap()
    {
        await using var fx = await ServerFixture.StartAsync();
        Rows.Order(fx);
        var vm = await fx.Open<OrderStorageViewModel>("OrderStoragePage");
        const string entry = "보관위치 또는 상품 바코드 스캔";
        await fx.App.Until(() => vm.HasMapImage);
        Assert.True(File.Exists(vm.MapImagePath));

        await fx.Enter(entry, "00011");
        Assert.Equal("보관위치를 먼저 입력하세요", vm.StatusMsg);

        await fx.Enter(entry, "21010101");
        await fx.App.Until(() => vm.Items.Count == 1 && vm.Xx == 2400 && vm.Yy == 1200);
        Assert.Equal("21-01-01-01", vm.StorageCode);
        Assert.Contains("가위", await fx.TemplateTexts(vm.Items[0]));

        await fx.Enter(entry, "00011");
        Assert.True(vm.Items[0].IsHighlighted);

        await fx.Enter(entry, "00012");
        await fx.App.Until(() => vm.Items.Count == 2 && (string?)fx.Db("select cbo from sangc where scode = 12") == "21-01-01-01");

        await fx.App.Run(() => vm.DeleteItemCommand.Execute(vm.Items.First(r => r.Scode == 12)));
        await fx.App.Until(() => (string?)fx.Db("select cbo from sangc where scode = 12") == "");
        Assert.Single(vm.Items);

        // A product with no stock row in this storage is listed with no stock.
        fx.Server.Execute("insert into sang (scode, sname) values (13, '끈')");
        await fx.Enter(entry, "00013");
        await fx.App.Until(() => vm.Items.Any(r => r.Scode == 13 && r.Cjg == 0));

        await fx.App.Run(() => vm.ReloadMapCommand.Execute(null));
        Assert.False(vm.HasMapImage);
        await fx.App.Until(() => vm.HasMapImage && vm.StatusMsg == "지도 로드 완료: map11.jpg");

        // A location on another map shows that map.
        fx.Server.Execute("insert into location values ('21-02-01-01', 12, 100, 100)");
        File.Copy(vm.MapImagePath, Path.Combine(fx.Server.FilesDir, "map12.jpg"));
        await fx.Enter(entry, "21020101");
        await fx.App.Until(() => vm.HasMapImage && vm.MapImagePath.EndsWith("map12.jpg") && vm.Xx == 100);
    }
}

// Job 10: the packing map.
public class MapScreenTests
{
    [Fact]
    public async Task Map_WaybillLinesProductCheckAndMarker()
    {
        await using var fx = await ServerFixture.StartAsync();
        Rows.Order(fx);
        var vm = await fx.Open<OrderMapViewModel>("OrderMapPage");
        const string entry = "운송장번호 또는 상품 바코드 스캔";

        await fx.Enter(entry, "777000111");
        await fx.App.Until(() => vm.MapItems.Count == 2 && vm.HasMapImage);
        Assert.Equal(1, vm.No1Filter);
        var glue = vm.MapItems.First(r => r.Scode == 12);
        Assert.Equal(("21-01-02-01", 600, 300), (glue.Bo, glue.Xx, glue.Yy));
        Assert.Contains("풀", await fx.TemplateTexts(glue));

        // The order's other waybill lists its own line, and the product check marks that line.
        await fx.Enter(entry, "777000222");
        await fx.App.Until(() => vm.MapItems.Count == 1 && vm.No1Filter == 2);
        glue = vm.MapItems[0];
        await fx.Enter(entry, "00012");
        await fx.App.Until(() => Rows.Pck(fx, 3) == 2);
        Assert.Equal((0L, 0L, 2), (Rows.Pck(fx, 1), Rows.Pck(fx, 2), glue.Pck));

        var page = await fx.App.Run(() => fx.App.CurrentPage);
        var marker = await fx.App.Run(() => page.FindByName<VisualElement>("MapMarker"));
        var image = await fx.App.Run(() => page.FindByName<VisualElement>("MapImage"));
        await fx.App.Run(() => vm.SelectedProduct = glue);
        Assert.True(marker.IsVisible);
        Assert.Equal(image.Width * 600 / 4800 - 12, marker.TranslationX, 3);
        Assert.True(glue.IsSelected);
    }

    [Fact]
    public async Task Map_ProductBeforeWaybill_AsksForWaybill()
    {
        await using var fx = await ServerFixture.StartAsync();
        Rows.Order(fx);
        var vm = await fx.Open<OrderMapViewModel>("OrderMapPage?xkey=T1");
        await fx.App.Until(() => vm.MapItems.Count == 3);
        await fx.Enter("운송장번호 또는 상품 바코드 스캔", "00011");
        Assert.Equal("송장을 먼저 선택하세요", vm.StatusMsg);
        Assert.Equal(0, Rows.Pck(fx, 1));
    }
}

// Job 11: product detail.
public class SangScreenTests
{
    [Fact]
    public async Task Sang_DetailsPicturesSelectAndDownload()
    {
        await using var fx = await ServerFixture.StartAsync();
        Rows.Order(fx);
        byte[] picture = Enumerable.Range(0, 7000).Select(i => (byte)(i * 3)).ToArray();
        File.WriteAllBytes(Path.Combine(fx.Server.FilesDir, "s00012_m001.jpg"), picture);
        fx.Server.Execute("insert into img_sang values (12, 'm001', 's00012_m001', 7000)");
        var changed = new List<SangImageChangedMessage>();
        var recipient = new object();
        WeakReferenceMessenger.Default.Register<SangImageChangedMessage>(recipient, (_, m) => changed.Add(m));
        try
        {
            var vm = await fx.Open<SangViewModel>("SangPage?scode=12");
            await fx.App.Until(() => vm.SangName == "풀" && vm.ImageList.Count == 1);
            Assert.Equal(("7", "21-01-02-01", "1 × 1 × 1"), (vm.Cjg, vm.Cbo, vm.BkxStr));
            Assert.True(vm.HasNoMainImage);

            await fx.App.Run(() => vm.SelectImageCommand.Execute(vm.ImageList[0]));
            Assert.True(vm.CanDownload);
            await fx.App.Run(() => vm.DownloadImageCommand.Execute(null));
            await fx.App.Until(() => vm.HasMainImage && changed.Count == 1);
            Assert.Equal((12, "s00012_m001"), (changed[0].Scode, changed[0].Fname));
            Assert.Equal(picture, File.ReadAllBytes(Lorroren.GetSangImagePath("s00012_m001")));
        }
        finally { WeakReferenceMessenger.Default.Unregister<SangImageChangedMessage>(recipient); }
    }
}

// Job 12: stock.
public class StockScreenTests
{
    [Fact]
    public async Task Stock_LookupKeypadSubmitAndReload()
    {
        await using var fx = await ServerFixture.StartAsync();
        Rows.Order(fx);
        var vm = await fx.Open<SangJegViewModel>("SangJegPage");
        const string entry = "상품코드 또는 바코드 스캔";

        await fx.Enter(entry, "00011");
        await fx.App.Until(() => vm.Sname == "가위" && vm.Cjg == "30");
        await fx.Enter(entry, "99999");
        await fx.App.Until(() => vm.StatusMsg == "상품 존재 안함: 99999");
        Assert.Equal("가위", vm.Sname);

        foreach (var key in new[] { "+10", "2", ".", "5", "-" })
            await fx.App.Run(() => vm.KeypadCommand.Execute(key));
        Assert.Equal("101.5", vm.JegInput);

        fx.App.Answers.Enqueue(true);
        await fx.App.Run(() => vm.SubmitJegCommand.ExecuteAsync(null));
        await fx.App.Until(() => vm.Cjg == "101.5");
        Assert.Equal(101.5, (double)fx.Db("select cjg from sangc where scode = 11 and cno = 4")!);
    }

    [Fact]
    public async Task Stock_SubmitWithoutProductOrQuantity_Alerts()
    {
        await using var fx = await ServerFixture.StartAsync();
        Rows.Order(fx);
        var vm = await fx.Open<SangJegViewModel>("SangJegPage");
        await fx.App.Run(() => vm.SubmitJegCommand.ExecuteAsync(null));
        Assert.Equal("상품 코드를 먼저 조회하세요.", (await fx.App.NextAlert()).Message);

        await fx.Enter("상품코드 또는 바코드 스캔", "8800000000111");
        await fx.App.Until(() => vm.Sname == "가위");
        await fx.App.Run(() => vm.SubmitJegCommand.ExecuteAsync(null));
        Assert.Equal("재고 수량을 입력하세요.", (await fx.App.NextAlert()).Message);
    }
}
