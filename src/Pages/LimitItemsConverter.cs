/*
 * A WPF binding converter that trims a List<string> to its first MaxItems entries, returned as a
 * new list, and passes any other value through unchanged; converting back is not supported.
 */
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
        // Only an exact List<string> is trimmed; arrays and other collection types go through
        // untouched.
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
