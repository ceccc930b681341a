using System.Globalization;

namespace MauiOrder.Converters
{
    // true → 첫 번째 색, false → 두 번째 색 (파라미터 "#색1|#색2", 없으면 녹색/빨강)
    public class BoolToColorConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var colors = (parameter as string ?? "#2E7D32|#C62828").Split('|');
            return Color.FromArgb(value is true ? colors[0] : colors[^1]);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public class NotNullToBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value != null;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public class NotEmptyToBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => !string.IsNullOrWhiteSpace(value?.ToString());

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public class InverseBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is not true;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is not true;
    }

    // 숫자 → 천단위 쉼표 문자열 (Calriren.CalrirenFormat)
    public class CalrirenFormatConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Calriren.CalrirenFormat(value);

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Calriren.CalrirenVal(value);
    }

    // 입력 문자열 ↔ decimal (쉼표 허용, 잘못된 값은 0)
    public class StringToDecimalConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is decimal d ? d.ToString("0.###", CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Calriren.CalrirenVal(value);
    }
}
