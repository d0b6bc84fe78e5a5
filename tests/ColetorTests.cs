/*
 * Integration tests for the main window, the company dialog, settings storage, CNPJ rules and
 * document commit. They are built on Fixture helpers that create an isolated Storage per test,
 * build NF-e XML, load sample files from the stubs folder and read private fields by reflection.
 * Parallel runs are disabled for the whole assembly, so tests that touch the user's startup
 * setting and window state run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using CaldaTor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Fixture
{
    public const string Own = "11222333000181";
    /// <summary>
    /// Each call gets a fresh temp folder with a random name, so tests do not share saved state.
    /// </summary>
    public static Storage NewStore() { return new Storage(Path.Combine(Path.GetTempPath(), "drarevio-" + Guid.NewGuid().ToString("N"))); }
    /// <summary>
    /// Adds the company and saves at once, so a Storage reopened on the same root sees it.
    /// </summary>
    public static Company Company(Storage store) { Company c = new Company { Cnpj = Own, Name = "Cliente Teste", Thumbprint = "" }; store.State.Companies.Add(c); store.Save(); return c; }
    public static byte[] Nfe(string key, string emitter, string date, string number, string value)
    {
        // Builds a minimal processed NF-e in which key, number, date, value and emitter name vary,
        // while the emitter CNPJ and the recipient (Own) are fixed. The value fills both the item
        // and the total.
        return Encoding.UTF8.GetBytes("<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\"><NFe><infNFe Id=\"NFe" + key + "\"><ide><nNF>" + number + "</nNF><dhEmi>" + date + "T10:00:00-03:00</dhEmi></ide><emit><CNPJ>99988877700002</CNPJ><xNome>" + emitter + "</xNome></emit><dest><CNPJ>" + Own + "</CNPJ><xNome>Cliente Teste</xNome></dest><det nItem=\"1\"><prod><xProd>Parafuso</xProd><qCom>10</qCom><vProd>" + value + "</vProd></prod></det><total><ICMSTot><vNF>" + value + "</vNF></ICMSTot></total></infNFe></NFe><protNFe><infProt><chNFe>" + key + "</chNFe></infProt></protNFe></nfeProc>");
    }
    /// <summary>
    /// Walks up from the test binaries until it reaches a folder that contains stubs.
    /// </summary>
    public static string Root() { string d = AppDomain.CurrentDomain.BaseDirectory; while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d); return d; }
    /// <summary>
    /// Sample files are named by Values.Nsu of the number and sit under
    /// stubs/fiscal/documentos/&lt;Own&gt;/&lt;kind&gt;.
    /// </summary>
    public static FiscalItem Sample(string kind, long nsu) { return Item(nsu, File.ReadAllBytes(Path.Combine(Root(), "stubs", "fiscal", "documentos", Own, kind, Values.Nsu(nsu) + ".xml"))); }
    public static FiscalItem Item(long nsu, byte[] xml) { return new FiscalItem { Nsu = nsu, Schema = "procNFe_v4.00.xsd", Xml = xml }; }
    /// <summary>
    /// Reads a private instance field by name, which lets tests reach controls the forms keep
    /// private.
    /// </summary>
    public static T Get<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
}

public class ColetorTests
{
    static MainForm Open(Storage store)
    {
        LicenseClient license = new LicenseClient(store, PinnedKey.Xml);
        MainForm form = new MainForm(store, license, new Engine(store, license));
        // DoEvents processes queued window messages before the test inspects the controls.
        form.Show(); Application.DoEvents(); return form;
    }

    [Fact]
    public void MainWindowShowsTabsCompaniesStatusAndLicence()
    {
        Storage store = Fixture.NewStore(); Fixture.Company(store);
        using (MainForm form = Open(store))
        {
            Assert.True(form.Visible);
            TabControl tabs = form.Controls.OfType<TabControl>().Single();
            Assert.Equal(new[] { "Documentos", "Empresas e certificados", "Situação da coleta", "Assinatura" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
            DataGridView companies = Fixture.Get<DataGridView>(form, "companies"), activity = Fixture.Get<DataGridView>(form, "activity");
            Assert.Equal("Cliente Teste", companies.Rows[0].Cells[0].Value);
            Assert.Equal("A1 · Não selecionado", companies.Rows[0].Cells[3].Value);
            // The activity grid has one row per source kind, in this order.
            Assert.Equal(new[] { "NFe", "CTe", "NFSe" }, activity.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value));
            Assert.Contains("Ative o aplicativo", Fixture.Get<Label>(form, "licenseText").Text);
        }
        // A second window on a reloaded Storage shows that no source has been queried yet.
        using (MainForm form = Open(new Storage(store.Root))) Assert.Equal("Ainda não consultado", Fixture.Get<DataGridView>(form, "activity").Rows[0].Cells[2].Value);
    }

    [Fact]
    public void DocumentsListFiltersNarrowIt()
    {
        Storage store = Fixture.NewStore(); Company c = Fixture.Company(store);
        // Commit returns how many documents it added, two here.
        Assert.Equal(2, store.Commit(c, "NFe", new[] { Fixture.Item(1, Fixture.Nfe("35261299988877700002550010000001011000001010", "Fornecedor Alfa", "2026-12-01", "101", "150.00")), Fixture.Item(2, Fixture.Nfe("35261299988877700002550010000002021000002020", "Distribuidora Beta", "2026-11-20", "202", "80.00")) }));
        using (MainForm form = Open(store))
        {
            DataGridView docs = Fixture.Get<DataGridView>(form, "docs"); Label counter = Fixture.Get<Label>(form, "counter");
            Assert.Equal(2, docs.Rows.Count);
            Assert.Equal("Fornecedor Alfa", docs.Rows[0].Cells[3].Value);
            // Setting Text refilters at once; "beta" matches the emitter name regardless of case,
            // leaving only number 202.
            Fixture.Get<TextBox>(form, "search").Text = "beta";
            Assert.Equal("202", docs.Rows.Cast<DataGridViewRow>().Single().Cells[4].Value);
            Fixture.Get<TextBox>(form, "search").Text = "";
            DateTimePicker from = Fixture.Get<DateTimePicker>(form, "from"), to = Fixture.Get<DateTimePicker>(form, "to");
            Fixture.Get<CheckBox>(form, "useDates").Checked = true;
            // Only the later-dated document falls inside this range.
            from.Value = new DateTime(2026, 11, 25); to.Value = new DateTime(2026, 12, 31);
            Assert.Equal("Fornecedor Alfa", docs.Rows.Cast<DataGridViewRow>().Single().Cells[3].Value);
            // An end date before the start empties the grid and shows the range error in the
            // counter.
            to.Value = new DateTime(2026, 11, 1);
            Assert.Equal("Corrija o intervalo de datas.", counter.Text);
            Assert.Equal(0, docs.Rows.Count);
        }
    }

    [Fact]
    public void CompanyFormRefusesWrongCnpjAndKeepsCnpjWhenEditing()
    {
        using (CompanyForm form = new CompanyForm(null))
        {
            form.Show();
            Fixture.Get<TextBox>(form, "name").Text = "Loja Nova";
            Fixture.Get<TextBox>(form, "cnpj").Text = "11.222.333/0001-80";
            // The Save button is the first button in the last flow panel, which holds Save and
            // then Cancel.
            Button save = form.Controls[0].Controls.OfType<FlowLayoutPanel>().Last().Controls.OfType<Button>().First();
            // The refusal opens a modal message box that blocks PerformClick. The timer closes
            // every other open form after 300 ms so the click returns.
            Timer close = new Timer { Interval = 300 }; close.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray()) f.Close(); }; close.Start();
            save.PerformClick(); close.Stop();
            // That CNPJ fails the check digits, so Save leaves Value null.
            Assert.Null(form.Value);
            Fixture.Get<TextBox>(form, "cnpj").Text = "12.abc.345/01de-35";
            save.PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
            // Punctuation is stripped and letters are uppercased before the CNPJ is stored.
            Assert.Equal("12ABC34501DE35", form.Value.Cnpj);
            // With no company given, the UF comes from a new Company's default.
            Assert.Equal("35", form.Value.Uf);
        }
        Company current = new Company { Cnpj = Fixture.Own, Name = "Antiga", Uf = "41", CertificateKind = "A3", Enabled = false };
        using (CompanyForm form = new CompanyForm(current))
        {
            // Editing locks the CNPJ and preselects the stored UF, certificate kind and enabled
            // flag.
            Assert.True(Fixture.Get<TextBox>(form, "cnpj").ReadOnly);
            Assert.Equal("41", ((Choice)Fixture.Get<ComboBox>(form, "uf").SelectedItem).Id);
            Assert.Equal("A3", Fixture.Get<ComboBox>(form, "kind").SelectedItem);
            Assert.False(Fixture.Get<CheckBox>(form, "enabled").Checked);
        }
    }

    [Fact]
    public void SettingsKeepCompanyAndAutomaticAcrossStorageAndStartupKey()
    {
        Storage store = Fixture.NewStore(); Fixture.Company(store);
        store.State.Automatic = true; store.Save();
        Storage again = new Storage(store.Root);
        Assert.True(again.State.Automatic);
        Assert.Equal("Cliente Teste", again.State.Companies.Single().Name);
        Assert.Equal(store.State.DeviceId, again.State.DeviceId);
        // The settings file does not hold the company name as plain text.
        Assert.DoesNotContain("Cliente Teste", File.ReadAllText(Path.Combine(store.Root, "settings.dat")));
        bool before = Startup.Enabled;
        Startup.Set(true); Assert.True(Startup.Enabled);
        Startup.Set(false); Assert.False(Startup.Enabled);
        // Restores the startup setting the machine had before the test.
        Startup.Set(before);
    }

    [Fact]
    public void CnpjRulesAcceptAlphanumericAndRefuseWrongDigits()
    {
        // Normalization trims, strips punctuation and uppercases.
        Assert.Equal("12ABC34501DE35", Values.NormalizeCnpj(" 12.abc.345/01de-35 "));
        Assert.True(Values.Cnpj("12ABC34501DE35"));
        Assert.True(Values.Cnpj(Fixture.Own));
        // Same base digits as Own, but with a wrong last check digit.
        Assert.False(Values.Cnpj("11222333000180"));
        Assert.False(Values.Cnpj("00000000000000"));
        // Letters are refused in the two check-digit positions, and 13 characters are refused by
        // length.
        Assert.False(Values.Cnpj("12ABC34501DEAB"));
        Assert.False(Values.Cnpj("1222333000181"));
    }

    [Fact]
    public void CommitKeepsNsuAndRefusesChangedDocument()
    {
        Storage store = Fixture.NewStore(); Company c = Fixture.Company(store);
        byte[] xml = Fixture.Nfe("35261299988877700002550010000001011000001010", "Fornecedor Alfa", "2026-12-01", "101", "150.00");
        Assert.Equal(1, store.Commit(c, "NFe", new[] { Fixture.Item(7, xml) }));
        Document d = store.Documents.Single();
        // The stored path is the CNPJ, the kind, the year and month of issue, then the NSU padded
        // to 15 digits and the first 16 characters of the content hash.
        Assert.Equal(Path.Combine(Fixture.Own, "NFe", "2026", "12", "000000000000007-" + d.Sha256.Substring(0, 16) + ".xml"), d.RelativePath);
        // Sending identical bytes again for the same NSU adds nothing.
        Assert.Equal(0, store.Commit(c, "NFe", new[] { Fixture.Item(7, xml) }));
        // Different content under an NSU already stored throws, and the reload below shows nothing
        // was added.
        Exception ex = Assert.Throws<Exception>(() => store.Commit(c, "NFe", new[] { Fixture.Item(7, Fixture.Nfe("35261299988877700002550010000001011000001010", "Fornecedor Alfa", "2026-12-01", "101", "999.00")) }));
        Assert.Contains("conteúdo diferente", ex.Message);
        Assert.Single(new Storage(store.Root).Documents);
    }
}
