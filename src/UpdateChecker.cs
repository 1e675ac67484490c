/*
 * Asks the update channel whether a newer build exists for the given identifier. If one does, it
 * returns the offered version and download address wrapped in an UpdateInstaller. CheckForUpdate
 * loads the channel XML, picks the matching ServerData entry and compares versions. Any failure is
 * logged and gives null, so callers only need a null check.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using VALSAFEN.SharedEverywhere.Exstensions;
using VALSAFEN.UpdateNotifier;


/// <summary>
/// Проверка доступных обновлений
/// </summary>
public sealed class UpdateChecker
{
    /// <summary>
    /// Создать проверку обновлений
    /// </summary>
    public UpdateChecker()
    {
    }

   

    /// <summary>
    /// Проверить обновление
    /// </summary>
    /// <param name="id">Идентификатор</param>
    /// <param name="currentVersion">Текущая версия</param>
    public UpdateInstaller CheckForUpdate(String id, Version currentVersion)
    {
        //Адрес и ссылка на обновление по умолчанию.
        UpdateInstaller current = null;
        // Set before the try so that the catch can still log it when reading the setting throws.
        String url = String.Empty;

        try
        {
            url = VALSAFENOnlineBackup.Common.ApplicationSettings.UrlUpdateChannel;

            //Пытаемся узнать актуальную версию с сервера.
            XElement root;
            using (var reader = XmlReader.Create(url, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                root = XElement.Load(reader);
            var dataList = root.Descendants("ServerData");
            // Only the first entry whose ServerID matches id under a case-insensitive
            // current-culture comparison is used. An entry without ServerID throws, which ends in
            // the catch and returns null.
            var dataElement = dataList.FirstOrDefault(e => String.Equals( e.Element("ServerID").Value, id,  StringComparison.CurrentCultureIgnoreCase));

            if (dataElement != null)
            {
                var verReceived = new Version(dataElement.Element("Version").Value);
                var urlReceived = dataElement.Element("Url").Value;
                if (verReceived.CompareWithoutRevisionNumber(currentVersion) > 0)
                {
                    current = new UpdateInstaller(verReceived, urlReceived);
                }
            }
        }
        catch (Exception ex)
        {
            Program.log.Error(Program.cannotGetUrlMessage, url, ex.Message);
        }

        return current;
    }


}
