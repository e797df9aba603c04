/*
 * Builds the label for a show/hide toggle from up to three multi-binding values: a shown flag, a
 * device count, and a second count that only chooses the wording.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ValsaNia.Mac.Controls.ValueConverters;

public class AlreadyAddedToggleTextConverter : IMultiValueConverter
{
    public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
    {
        var isShown = values.Count > 0 && values[0] is bool value && value;
        int alreadyAddedCount;
        if (values.Count > 1 && values[1] is int value2)
        {
            alreadyAddedCount = value2;
        }
        else
        {
            // A missing or non-int count reads as zero, which still takes the plural "devices".
            alreadyAddedCount = 0;
        }

        int currentCount;
        if (values.Count > 2 && values[2] is int value3)
        {
            currentCount = value3;
        }
        else
        {
            // -1 stands for a missing third value, so it takes the "already added" wording like
            // every count other than one.
            currentCount = -1;
        }

        var everyoneYourselfSuffix = alreadyAddedCount == 1 ? "device" : "devices";
        // Example: (true, 1, 1) gives "Hide 1 current device"; (false, 3) gives "Show 3 already
        // added devices".
        var currentCountText = currentCount == 1 ? $"{alreadyAddedCount} current {everyoneYourselfSuffix}" : $"{alreadyAddedCount} already added {everyoneYourselfSuffix}";
        return isShown ? $"Hide {currentCountText}" : $"Show {currentCountText}";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
