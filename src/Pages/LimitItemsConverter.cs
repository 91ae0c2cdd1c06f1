using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System;
using System.Windows;
using System.Globalization;

namespace QuestCastingTool.Pages;

public class LimitItemsConverter : IValueConverter
{
    public int MaxItems { get; set; } = 3; // 默认显示3张图

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is List<string> list)
        {
            return list.Take(MaxItems).ToList(); // 只取前 MaxItems 张图片
        }
        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

public class BoolToFavoriteIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool isFavorite && isFavorite)
        {
            return new BitmapImage(new Uri("/assets/drawable/ic_love_1.png", UriKind.Relative));
        }
        else
        {
            return new BitmapImage(new Uri("/assets/drawable/ic_love_0.png", UriKind.Relative));
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
