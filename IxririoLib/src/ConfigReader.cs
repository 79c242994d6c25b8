/*
 * Fills an object's instance fields from an INI-style file through the Win32 private-profile
 * functions. The object's class name is the section and each field name is the key. ReadConfigFile
 * walks all public and non-public instance fields and passes each field's current value as the
 * default, so a key missing from the file leaves the value as it was. String and bool fields are
 * read as text through getPropertyStr, int fields through getPropertyInt, and fields of any other
 * type are skipped.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;

namespace Ixririo.Lib
{
    /// <summary>
    /// 設定読み込みクラス。
    /// </summary>
    public class ConfigReader
    {

        [DllImport("KERNEL32.DLL")]
        private static extern uint GetPrivateProfileString(string lpAppName,string lpKeyName,string lpDefault,
            StringBuilder lpReturnedString, uint nSize , string lpFileName );
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringA")]
        private static extern uint GetPrivateProfileStringByByteArray(string lpAppName,string lpKeyName,string lpDefault,
            byte[] lpReturnedString, uint nSize , string lpFileName );
        [DllImport("KERNEL32.DLL")]
        private static extern uint GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);

        public static void ReadConfigFile(object obj, string path)
        {
            Type type = obj.GetType();
            string app = type.Name;
            // Fields are processed in the order reflection returns them, and each one is written
            // back as soon as it is read.
            FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (FieldInfo field in fields)
            {
                Type ftype = field.FieldType;
                // The test asks whether the field type accepts a string, so a field declared as
                // object also takes this branch and receives a string.
                if (ftype.IsAssignableFrom(typeof(String)))
                {
                    // A null string field gives an empty default here, because Convert.ToString of
                    // null returns an empty string.
                    String defaultValue = Convert.ToString(field.GetValue(obj));
                    String value = getPropertyStr(app, field.Name, path, defaultValue);
                    field.SetValue(obj, value);
                }
                else if (ftype.IsAssignableFrom(typeof(int)))
                {
                    int defaultValue = Convert.ToInt32(field.GetValue(obj));
                    int value = getPropertyInt(app, field.Name, path, defaultValue);
                    field.SetValue(obj, value);
                }
                else if (ftype.IsAssignableFrom(typeof(bool)))
                {
                    String defaultValue = Convert.ToString(field.GetValue(obj));
                    String value = getPropertyStr(app, field.Name, path, defaultValue);
                    // Convert.ToBoolean accepts only true or false, in any letter case. Any other
                    // text, such as "1", throws, and the fields that come after it are then not
                    // read.
                    bool bvalue = Convert.ToBoolean(value);
                    field.SetValue(obj, bvalue);
                }
                
            }
        }

         private static String getPropertyStr(String app, String key, String path, String defaultValue)
        {
            // The buffer and the size passed to the API are both 1024, so a longer value comes
            // back cut short.
            StringBuilder sb = new StringBuilder(1024);
            GetPrivateProfileString(app, key, defaultValue, sb, 1024, path);
            return sb.ToString();
        }

         private static int getPropertyInt(String app, String key, String path, int defaultValue)
         {
             // The unchecked cast turns values above int.MaxValue into negatives. For example,
             // 4294967295 becomes -1.
             uint u = GetPrivateProfileInt(app, key, defaultValue, path);
             return (int)u;
         }

    }
}
