/*
 * Turns a bool favorite flag into a filled or empty heart icon image for WPF bindings; the
 * conversion runs one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace QuestCastingTool.Converters
{
    public class BooleanToFavoriteIconConverter : IValueConverter
    {
        private static readonly Uri _favoriteIconUri = new Uri("/assets/drawable/ic_love_1.png", UriKind.Relative);
        private static readonly Uri _unfavoriteIconUri = new Uri("/assets/drawable/ic_love_0.png", UriKind.Relative);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a bool, null included, falls through to the unfavorite icon, so
            // an unset binding shows the empty heart.
            if (value is bool isFavorite)
            {
                return new BitmapImage(isFavorite ? _favoriteIconUri : _unfavoriteIconUri);
            }
            return new BitmapImage(_unfavoriteIconUri);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
