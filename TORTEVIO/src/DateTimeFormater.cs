using System;
using System.Globalization;

namespace TORTEVIO
{
	/// <summary>
	/// Formats dates and times with the current culture's patterns, read fresh on every call so
	/// changes to the current culture take effect.
	/// </summary>
	public class DateTimeFormater
	{

    private DateTimeFormater() {}

    /// <summary>
    /// get current DateTime format
    /// </summary>
    public static DateTimeFormatInfo getFormatInfo() {
      return System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
    }  
 

    /// <summary>
    /// formats the date using the date format in the Regional Settings
    /// </summary>
    public static string getDatePattern() {

      return getFormatInfo().ShortDatePattern;
    }

    public static string getDate(System.DateTime dtDate)
    {
      return dtDate.ToString(getDatePattern());
    }

    /// <summary>
    /// formats the time using the time format in the Regional Settings
    /// </summary>
    public static string getTimePattern() {

      return getFormatInfo().LongTimePattern;
    }
    
    /// <summary>
    /// Removes the seconds part of the long time pattern: the character before "ss" and the two "s"
    /// characters. Example: "HH:mm:ss tt" becomes "HH:mm tt". If "ss" is missing or sits at
    /// position 0 or 1, the pattern is returned unchanged.
    /// </summary>
    public static string getShortTimePattern()
    {
      string timePattern = getFormatInfo().LongTimePattern;
      int nIndex = timePattern.IndexOf("ss")-1;
      if (nIndex >0)
      {
        timePattern = string.Format("{0}{1}", timePattern.Substring(0,nIndex), timePattern.Substring(nIndex+3));
      }
      return timePattern;
    }

    public static string getTime(System.DateTime dtDate)
    {
      return dtDate.ToString(getTimePattern());
    }

    public static string getShortTime(System.DateTime dtDate)
    {
      return dtDate.ToString(getShortTimePattern());
    }

    /// <summary>
    /// Get formated date and time using the format from current culture
    /// </summary>
    public static string getDateTimePattern() {
     
      // Short date and long time joined by a space, for example "M/d/yyyy h:mm:ss tt" under en-US.
      return getDatePattern() + " " + getTimePattern();
    }


    /// <summary>
    /// Get formated date and time using the format from current culture; this method is from local date time
    /// </summary>
    public static string getDateTime(DateTime dtDate) {

      return dtDate.ToString(getDateTimePattern());
    }
	}
}
