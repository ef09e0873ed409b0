namespace DeskLink.Agent;

public static class CmdSafePath
{
    /// <summary>
    /// Yolu .bat içindeki çift tırnaklı bir komutta güvenli kılar: cmd '%' ile değişken açtığı için
    /// '%' iki kez yazılır.
    /// </summary>
    public static string ForCmd(string path) => path.Replace("%", "%%");
}
