/*
 * Turns a database field into text, returning the given default when the field is DBNull; other
 * values go through Convert and then ToString, so an integer field holding 3 gives "3", and values
 * Convert cannot handle throw.
 */
namespace ScadaBase.Tools.Code;

public static class SafeConvert
{
    public static string ToDouble(object value, string defaultValue = "null")
    {
        if (DBNull.Value.Equals(value))
        {
            return defaultValue;
        }
        else
        {
            return Convert.ToDouble(value).ToString();
        }
    }

    public static string ToInt32(object value, string defaultValue = "null")
    {
        if (DBNull.Value.Equals(value))
        {
            return defaultValue;
        }
        else
        {
            return Convert.ToInt32(value).ToString();
        }
    }

    public static string ToString(object value, string defaultValue = "")
    {
        if (DBNull.Value.Equals(value))
        {
            return defaultValue;
        }
        else
        {
            return Convert.ToString(value) ?? defaultValue;
        }
    }
}
