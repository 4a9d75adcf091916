using Microsoft.Win32;

namespace RenList_Reloaded
{
    /// <summary>
    /// All settings are string values under HKCU\SOFTWARE\MasterGSAList; every call opens the key,
    /// creating it if needed, and closes it again.
    /// </summary>
    public static class Configuration
    {
        /// <summary>
        /// Добавляет новый ключ в реестр
        /// </summary>
        /// <param name="k">Название ключа</param>
        /// <param name="v">Значение ключа</param>
        public static void PutKey(string k, string v)
        {
            RegistryKey keyz = Registry.CurrentUser.CreateSubKey("SOFTWARE\\MasterGSAList");
            keyz.SetValue(k, v);
            keyz.Close();
        }
        /// <summary>
        /// Читает ключ из настроек
        /// </summary>
        /// <param name="k">Название ключа</param>
        public static string ReadValue(string k)
        {
            string param;
            RegistryKey keyz = Registry.CurrentUser.CreateSubKey("SOFTWARE\\MasterGSAList");
            // The value is cast to string, so a non-string registry value throws here; a missing
            // value returns null.
            param = (string)keyz.GetValue(k);
            keyz.Close();
            return param;
        }
        /// <summary>
        /// Проверяет на наличие ключа
        /// </summary>
        /// <param name="k">Название ключа</param>
        public static bool Exists(string k)
        {
            var keyz = Registry.CurrentUser.CreateSubKey("SOFTWARE\\MasterGSAList");
            if (keyz.GetValue(k) == null)
            {
                keyz.Close();
                return false;
            }
            keyz.Close();
            return true;
        }
        /// <summary>
        /// Удаляет ключ
        /// </summary>
        /// <param name="k">Вызов ключа</param>
        public static void RemoveKey(string k)
        {
            // Exists opens and closes a handle of its own, so it is asked before this method's
            // handle is opened: Mono's registry shares one handle per key, and a value deleted
            // through a handle that was closed meanwhile is not saved.
            if (Exists(k))
            {
                RegistryKey keyz = Registry.CurrentUser.CreateSubKey("SOFTWARE\\MasterGSAList");
                keyz.DeleteValue(k);
                keyz.Close();
            }
        }
    }
}
