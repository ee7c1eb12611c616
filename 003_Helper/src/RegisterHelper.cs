/*
 * Wraps Microsoft.Win32 registry keys to read one value as text, write one value, delete a subkey
 * tree and test for a value name. Each call opens the key path afresh under the given root. The
 * read, delete and existence check open it for writing, so they need write access and can throw
 * without it.
 */
using Microsoft.Win32;

namespace Helper
{
    /// <summary>
    /// 注册表助手类
    /// </summary>
    public class RegisterHelper
    {
        /// <summary>
        /// 查询注册表（设置）项的名称和值   
        /// </summary>   
        /// <param name="root">项 </param>   
        /// <param name="name">值名称</param>   
        /// <param name="subKey">主键名称</param>   
        /// <returns></returns>   
        public static string GetRegistryData(RegistryKey root, string subKey, string name)
        {
            string registData = string.Empty;
            RegistryKey htmRoot = root.OpenSubKey(subKey, true);

            if (htmRoot != null)
            {
                // GetValue's default of an empty string covers a missing value. Other types are
                // converted with ToString, so a DWORD 5 becomes "5" and a multi-string gives its
                // array type name.
                registData = htmRoot.GetValue(name, string.Empty).ToString();
            }
            return registData;
        }

        /// <summary>   
        /// 往注册表里写值   
        /// </summary>   
        /// <param name="root">根节点</param>   
        /// <param name="subKey">要写入的项</param>   
        /// <param name="keyName">要写入的键名</param>   
        /// <param name="keyValue">要写入的键值</param>   
        /// <param name="RegistryValueKindValue">键值属性</param>   
        public static void SetRegistryData(RegistryKey root, string subKey, string keyName, string keyValue, RegistryValueKind RegistryValueKindValue)
        {
            // CreateSubKey opens the key if it exists and otherwise creates every missing level,
            // and an existing value with the same name is overwritten.
            RegistryKey newKey = root.CreateSubKey(subKey);
            newKey.SetValue(keyName, keyValue, RegistryValueKindValue);
        }

        /// <summary>   
        /// 删除某项注册表   
        /// </summary>   
        /// <param name="root">注册表的根节点</param>   
        /// <param name="subKey">要删除的项名称</param>   
        /// <param name="keyName">要删除的项的主键名称</param>   
        public static void DeleteRegist(RegistryKey root, string subKey, string keyName)
        {
            string[] SubKeyNames;
            RegistryKey htmlRoot = root.OpenSubKey(subKey, true);
            if (htmlRoot == null)
                return;
            SubKeyNames = htmlRoot.GetSubKeyNames();
            // The subkey and all its descendants are removed only when keyName exactly matches an
            // existing name, compared case-sensitively. A missing key or name ends the call
            // without error.
            foreach (string name in SubKeyNames)
            {
                if (name == keyName)
                    htmlRoot.DeleteSubKeyTree(keyName);
            }
        }
        /// <summary>   
        /// 检查某注册表项是否存在   
        /// </summary>   
        /// <param name="root">根节点</param>   
        /// <param name="subKey">指定检查项</param>   
        /// <param name="keyName">主键名称</param>   
        /// <returns>检查结果</returns>   
        public static bool IsRegistryExits(RegistryKey root, string subKey, string keyName)
        {
            bool exits = false;
            string[] RegistSubKeyNames;
            RegistryKey htmlRoot = root.OpenSubKey(subKey, true);
            if (htmlRoot == null)
                return exits;
            // Compares keyName against the value names under subKey, not against subkey names. The
            // comparison is case-sensitive, so a stored "Path" does not match "path".
            RegistSubKeyNames = htmlRoot.GetValueNames();
            foreach (string name in RegistSubKeyNames)
            {
                if (name == keyName)
                {
                    exits = true;
                    return exits;
                }
            }
            return exits;
        }
    }
}
