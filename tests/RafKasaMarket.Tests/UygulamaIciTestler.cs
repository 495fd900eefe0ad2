/*
 * Runs every test registered in the program's own rule set against a fresh application and fails
 * with the names and errors of any that did not pass.
 */
using Xunit;

namespace RafKasaMarket.Tests;

public class UygulamaIciTestler
{
    [Fact]
    public void KayitliTestlerinHepsiGecer()
    {
        var d = TestOrtami.Davranislar();
        using var app = TestOrtami.YeniUygulama(d);
        var sonuclar = d.TestleriCalistir(app);
        Assert.NotEmpty(sonuclar);
        var hatalar = sonuclar.Where(s => s.Hata != null).Select(s => s.Ad + ": " + s.Hata).ToList();
        Assert.True(hatalar.Count == 0, string.Join("\n", hatalar));
    }
}
