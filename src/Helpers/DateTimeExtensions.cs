/*
 * Formats DateTime values as text, in one sortable invariant form and one day-first form.
 */
using System;
using System.Globalization;

namespace Brarovo.Front.Api.EfstaSk.Helpers
{
    internal static class DateTimeExtensions
    {
        // Возвращает строковое представление даты в формате «yyyy-MM-ddTHH:mm:ss», поддерживающем сортировку.
        public static string ToSortableString(this DateTime dateTime)
        {
            return dateTime.ToString("s", CultureInfo.InvariantCulture);
        }

        public static string ToCustomString(this DateTime dateTime)
        {
            // No culture is passed, so the current culture supplies the ':' time separator; 5
            // March 2024 14:07:09 becomes "05-03-2024 14:07:09" under a culture that uses ':'.
            return dateTime.ToString("dd-MM-yyyy HH:mm:ss");
        }
    }
}
