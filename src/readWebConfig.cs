using System.Collections;
using System.Xml;


public class readWebConfig
{
    /// <summary>
    /// Returns the appSettings of ..\web.config as a table of key to value.
    /// </summary>
    public Hashtable OpenWebConfiguration()
    {
        Hashtable myList = new Hashtable();
        string getDirectoryPath = string.Empty;
        getDirectoryPath = "..\\web.config";
        XmlDocument webConfig = new XmlDocument();
        webConfig.Load(getDirectoryPath);
        foreach (XmlElement setting in webConfig.SelectNodes("/configuration/appSettings/add"))
            myList[setting.GetAttribute("key")] = setting.GetAttribute("value");
        return myList;
    }

}
