/*
 * Creates a RafKasaMarketSektoru and runs it through Baslat.Calistir with the command-line
 * arguments.
 */
using CY.Arayuz;

namespace RafKasaMarket;

public static class Giris
{
    /// <summary>Uygulamanın giriş noktası.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        var sektor = new RafKasaMarketSektoru();
        // The value Calistir returns becomes the process exit code.
        return Baslat.Calistir(sektor, args);
    }
}
