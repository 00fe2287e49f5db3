using System.Collections;


public class readWebConfig
{
    /// <summary>
    /// Always returns an empty table, so every lookup in it gives null.
    /// </summary>
    public Hashtable OpenWebConfiguration1()
    {
        Hashtable myList = new Hashtable();
        string getDirectoryPath = string.Empty;
        getDirectoryPath = "..\\web.config";
        return myList;
    }

}
