/*
 * Drives the real Blazor screens under bUnit: each test navigates the Routes component to a page,
 * fires pointer events on its buttons, and then checks the device parameters held by a shared
 * EpsilonSystem, which is registered as a singleton the way the program registers it. Touch,
 * TouchRow and Type are the steps most tests are built from, and DoPeriodicUpdate advances the
 * system wherever a screen depends on polled state. The config, log and upgrade page models are
 * called directly. One test starts a real web host to post an upgrade over HTTP. PtyPortHardware
 * wires one serial port to a pseudo-terminal so the links page can see a device that never
 * answers.
 */
using System.Net;
using AngleSharp.Dom;
using Bunit;
using CfpFrontEnd;
using CfpFrontEnd.Pages;
using CfpFrontEnd.Tools;
using CfpLibrary.Hardware;
using CfpLibrary.Hosting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using RJCP.IO.Ports;

namespace CfpTests;

/// <summary>
/// The real screens through the router, with the services registered as Program registers them.
/// </summary>
public class FrontEndTests : BunitContext
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own system over its
    /// own temporary content root, which Dispose releases.
    /// </summary>
    private readonly EpsilonSystem _system;

    public FrontEndTests()
    {
        var hardware = new HardwareManager();
        _system = new EpsilonSystem(hardware, TestContentRoot.Create());
        AddSystem(hardware, _system);
        // LogFileModel and UpgradeModel take their paths from this content root, so their files
        // land inside the test's temporary folder.
        Services.AddSingleton<IHostEnvironment>(new HostingEnvironment { ContentRootPath = _system.ContentRootPath });
        Services.AddScoped<UIState>();
        // In loose mode, JavaScript calls the components make return default values instead of
        // failing the render.
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    /// <summary>
    /// The same instance is registered both as EpsilonSystem and as ICfpApplication. When this is
    /// called a second time, the later registrations are the ones resolved, which is how the links
    /// test swaps in its own system.
    /// </summary>
    private void AddSystem(IHardwareManager hardware, EpsilonSystem system)
    {
        Services.AddSingleton(hardware);
        Services.AddSingleton(system);
        Services.AddSingleton<ICfpApplication>(system);
    }

    private IRenderedComponent<Routes> Open(string relativeUri)
    {
        Services.GetRequiredService<NavigationManager>().NavigateTo(relativeUri);
        return Render<Routes>();
    }

    /// <summary>
    /// Takes the first element whose trimmed text equals text, and throws if there is none. It
    /// returns the handler's task so callers can await asynchronous handlers.
    /// </summary>
    private static Task Touch(IRenderedComponent<Routes> screen, string selector, string text) =>
        screen.FindAll(selector).First(e => e.TextContent.Trim() == text).PointerDownAsync(new PointerEventArgs());

    private static string PageTitle(IRenderedComponent<Routes> screen) =>
        screen.Find(".title-trail > span:last-child").TextContent;

    /// <summary>
    /// The label must match exactly, with no trimming. A config-row button without a .config-label
    /// element makes the lookup throw.
    /// </summary>
    private static void TouchRow(IRenderedComponent<Routes> screen, string label) =>
        screen.FindAll("button.config-row").First(e => e.QuerySelector(".config-label")!.TextContent == label)
            .PointerDown(new PointerEventArgs());

    /// <summary>
    /// Presses one key per character and then OK. A key matches only when its whole trimmed text is
    /// that character, so this suits keypads whose keys show only digits, not multi-tap keys such
    /// as "2\nABC".
    /// </summary>
    private static void Type(IRenderedComponent<Routes> screen, string digits)
    {
        foreach (var digit in digits)
        {
            Touch(screen, ".text-key-holder button", digit.ToString());
        }
        screen.Find(".text-edit-ok").PointerDown(new PointerEventArgs());
    }

    [Fact]
    public void KeypadEditReachesTheParameter()
    {
        var screen = Open("settings/0");

        TouchRow(screen, "Unit Name");
        // The first tap on the multi-tap key adds 'A', so "Epsilon" becomes "EpsilonA".
        Touch(screen, ".text-key-holder button", "2\nABC");
        screen.Find(".text-edit-ok").PointerDown(new PointerEventArgs());

        Assert.Equal("EpsilonA", _system.SupervisorDevice.GetParameter("supunam").StringValue);
        // Confirming closes the editor.
        Assert.Empty(screen.FindAll(".text-edit-grid"));

        // After another key or a backspace, the same multi-tap key starts a new letter.
        TouchRow(screen, "Unit Name");
        // Trace from "EpsilonA": the 2 key gives "EpsilonAA", 1 gives "EpsilonAA1", 2 gives
        // "EpsilonAA1A", back gives "EpsilonAA1", and a final 2 gives "EpsilonAA1A" again.
        Touch(screen, ".text-key-holder button", "2\nABC");
        Touch(screen, ".text-key-holder button", "1");
        Touch(screen, ".text-key-holder button", "2\nABC");
        screen.Find("#text-edit-back").PointerDown(new PointerEventArgs());
        Touch(screen, ".text-key-holder button", "2\nABC");
        screen.Find(".text-edit-ok").PointerDown(new PointerEventArgs());
        Assert.Equal("EpsilonAA1A", _system.SupervisorDevice.GetParameter("supunam").StringValue);
    }

    [Fact]
    public void ListEditReachesTheParameter()
    {
        var screen = Open("settings/0");

        TouchRow(screen, "Screen Saver");
        // The option list marks the parameter's present value as current before any choice is
        // made.
        Assert.Equal("5 Minutes", screen.Find(".list-edit-option.current").TextContent);
        Touch(screen, ".list-edit-option", "10 Minutes");

        // The parameter holds the stored value "2", not the option text that was shown.
        Assert.Equal("2", _system.SupervisorDevice.GetParameter("screensave").StringValue);
        Assert.Empty(screen.FindAll(".list-edit-grid"));
    }

    [Fact]
    public void BuildPageRefusesEditsUntilItsPasswordIsEntered()
    {
        var screen = Open("settings/9");
        // The build page starts locked.
        Assert.NotNull(screen.Find(".title-lock.fa-lock"));

        TouchRow(screen, "Decode Type");
        // Touching a row on the locked page opens a keypad instead of the editor, and 1234 is
        // expected to be refused.
        Type(screen, "1234");
        TouchRow(screen, "Decode Type");
        // Still locked, so the second touch shows no list editor. The 9999 typed next goes into
        // the keypad that opened in its place.
        Assert.Empty(screen.FindAll(".list-edit-grid"));
        Type(screen, "9999");

        // Unlocking can render after the event returns, so the test waits for the open-lock icon.
        screen.WaitForElement(".title-lock.fa-lock-open");
        TouchRow(screen, "Decode Type");
        Touch(screen, ".list-edit-option", "HD");
        Assert.Equal("1", _system.SupervisorDevice.GetParameter("dectype").StringValue);
    }

    [Fact]
    public void ReceiverFrequencyAnsweredYesReachesTheTransmitter()
    {
        var screen = Open("settings/1");

        TouchRow(screen, "Demod Freq");
        Type(screen, "1234");
        // Changing the receiver frequency raises a question before anything is sent to the
        // transmitter.
        screen.WaitForElement(".message-box");
        Touch(screen, ".message-button", "Yes");

        // The transmitter update finishes after the button handler, so the test retries the check.
        // The receiver keeps the same 1234.
        screen.WaitForAssertion(() => Assert.Equal("1234", _system.Idu.TransmitterFrequencyParameter.StringValue));
        Assert.Equal("1234", _system.ReceiverDevice.FrequencyParameter.StringValue);
        Assert.Empty(screen.FindAll(".message-box"));
    }

    [Fact]
    public void FilingStoresAndRecallsSettings()
    {
        var unitName = _system.SupervisorDevice.GetParameter("supunam");
        var screen = Open("filing");

        // Buttons are picked by position, index 1 storing and index 0 loading, so reordering them
        // on the filing page breaks this test.
        screen.FindAll("button")[1].PointerDown(new PointerEventArgs());
        screen.WaitForAssertion(() => Assert.Equal("Settings stored to 'Memory 1'", screen.Find(".message-text").TextContent));
        Touch(screen, ".message-button", "OK");
        // Changing the name between store and load makes the recall observable, since the stored
        // value is "Epsilon".
        unitName.SetValue("Other");
        screen.FindAll("button")[0].PointerDown(new PointerEventArgs());

        screen.WaitForAssertion(() => Assert.Equal("Settings loaded from 'Memory 1'", screen.Find(".message-text").TextContent));
        Assert.Equal("Epsilon", unitName.StringValue);
    }

    [Fact]
    public async Task AlarmsPageListsTheActiveAlarms()
    {
        // One tick before rendering fills the alarm list that the page reads.
        await _system.DoPeriodicUpdate();

        var screen = Open("alarms");

        Assert.Contains(screen.FindAll(".alarm-list li"), li => li.TextContent == "The decoder m50 or uhd licence is incorrect");
    }

    [Fact]
    public async Task HomeScreenShowsTheReceiverAndTheUnitName()
    {
        _system.SupervisorDevice.GetParameter("supunam").SetValue("Truck 4");
        _system.ReceiverDevice.FrequencyParameter.SetValue("2450");
        // The tick carries the frequency and the unit name into the state the home screen shows.
        await _system.DoPeriodicUpdate();

        var screen = Open("");

        var rows = screen.FindAll(".home-list li").Select(li => li.TextContent).ToList();
        // Rows 0, 2 and 4 are expected to hold the frequency with its unit, the decode state and
        // the camera, and the title shows the unit name.
        Assert.Equal("2450 MHz", rows[0]);
        Assert.Equal("Decode Fail", rows[2]);
        Assert.Equal("Camera 0", rows[4]);
        Assert.Equal("Truck 4", PageTitle(screen));
    }

    [Fact]
    public void StatusPageShowsItsRowsAndMovesToTheNextPage()
    {
        var screen = Open("status/0");
        Assert.Equal("Receiver", PageTitle(screen));
        Assert.Contains(screen.FindAll(".config-label"), l => l.TextContent == "FEC Rate");

        // Moving to the next page replaces the rows, so FEC Rate must disappear.
        screen.Find("#page-next").PointerDown(new PointerEventArgs());

        screen.WaitForAssertion(() => Assert.Equal("Signal Levels", PageTitle(screen)));
        var labels = screen.FindAll(".config-label").Select(l => l.TextContent).ToList();
        Assert.Contains("Input Level A", labels);
        Assert.DoesNotContain("FEC Rate", labels);
    }

    [Fact]
    public async Task OwnershipQueryHandsTheChangedValueToTheChosenOwner()
    {
        var diversityMode = _system.ReceiverDevice.GetParameter("divm");
        var carrierMode = _system.ReceiverDevice.GetParameter("d4kc");
        await _system.DoPeriodicUpdate();
        var screen = Open("");
        // A value the first tick set is left alone for ten seconds.
        await Task.Delay(TimeSpan.FromSeconds(11));

        // Changing supmode and then ticking is expected to raise ownership queries for other
        // receiver parameters, one message box at a time.
        _system.SupervisorDevice.GetParameter("supmode").SetOption(1);
        await _system.DoPeriodicUpdate();

        screen.WaitForAssertion(() => Assert.Contains("'Diversity Mode' has changed", screen.Find(".message-box").TextContent),
            TimeSpan.FromSeconds(5));
        // The box names the other owner at its start.
        Assert.StartsWith("ProRx", screen.Find(".message-box").TextContent);
        // Answering Front Panel is expected to leave diversity mode at "3" with nothing left to
        // save.
        await Touch(screen, ".message-box button", "Front Panel");
        await _system.DoPeriodicUpdate();
        Assert.Equal("3", diversityMode.StringValue);
        Assert.False(diversityMode.NeedsSaving);

        // The second query appears only after the first has been answered.
        screen.WaitForAssertion(() => Assert.Contains("'Carrier Mode' has changed", screen.Find(".message-box").TextContent),
            TimeSpan.FromSeconds(5));
        // Answering ProRx is expected to leave carrier mode at "1" and clear its query flag.
        await Touch(screen, ".message-box button", "ProRx");
        await _system.DoPeriodicUpdate();
        Assert.Equal("1", carrierMode.StringValue);
        Assert.False(carrierMode.RaiseOwnershipQuery);
    }

    [Fact]
    public async Task ScreenSaverShowsOnceItsMinuteHasRunOutAndATouchHidesIt()
    {
        // Option 0 is what the test relies on for the one-minute delay, and the 65-second wait
        // covers it.
        _system.SupervisorDevice.GetParameter("screensave").SetOption(0);
        var screen = Open("");
        Assert.Empty(screen.FindAll(".screen-saver"));

        // The same touch that finds the saver is expected to hide it.
        await screen.WaitForElement(".screen-saver", TimeSpan.FromSeconds(65)).PointerDownAsync(new PointerEventArgs());

        screen.WaitForAssertion(() => Assert.Empty(screen.FindAll(".screen-saver")));
    }

    [Fact]
    public async Task LinksPageShowsAFailedSlotAsAbsentAndLinksOnlyInABrowser()
    {
        // Answer defaults to null, so the device wired to Port4 never replies.
        using var slot1 = new PtyDevice();
        var hardware = new PtyPortHardware(SerialPortId.Port4, slot1);
        using var system = new EpsilonSystem(hardware, TestContentRoot.Create());
        // These registrations replace the shared system for the pages rendered below. The shared
        // system is still created, and still disposed.
        AddSystem(hardware, system);
        // The serial tests show a transport reporting failed comms only after its third straight
        // timeout, and three ticks match that count.
        for (var tick = 0; tick < 3; tick++)
        {
            await system.DoPeriodicUpdate();
        }

        var panel = Open("networklinks");
        Assert.Equal("Slot 1:Absent", Row(panel, "Slot 1").TextContent);
        Assert.EndsWith(":5006/", Row(panel, "Slot 2").TextContent);
        // Opened with a relative path, the panel shows addresses as plain text, with no links and
        // no log link.
        Assert.Empty(panel.FindAll(".system-info-list a, .log-link"));

        var browser = Open("http://127.0.0.1/networklinks");
        Assert.Equal("Slot 1:Absent", Row(browser, "Slot 1").TextContent);
        Assert.Equal("http://127.0.0.1:5006/", Row(browser, "Slot 2").QuerySelector("a")!.GetAttribute("href"));
        Assert.Equal("LOG FILE", browser.Find(".log-link").TextContent);
    }

    /// <summary>
    /// A row is found by its label text followed by a colon. A list item without a label element
    /// throws.
    /// </summary>
    private static IElement Row(IRenderedComponent<Routes> screen, string label) =>
        screen.FindAll(".system-info-list li").First(li => li.QuerySelector("label")!.TextContent == label + ":");

    [Fact]
    public async Task BarsShowTheDecoderPatternOnlyWhileHeld()
    {
        var source = _system.DecoderDevice.GetParameter("vsdio");
        var screen = Open("preview");

        // Pressing BARS shows the decoder pattern without marking the source as needing saving.
        await Touch(screen, "button", "BARS");
        await _system.DoPeriodicUpdate();
        Assert.Equal("Pattern / Bars", source.DisplayValue);
        Assert.False(source.NeedsSaving);

        // Releasing the same button restores Decoder, again unsaved.
        await screen.FindAll("button").First(b => b.TextContent == "BARS").PointerUpAsync(new PointerEventArgs());
        await _system.DoPeriodicUpdate();
        Assert.Equal("Decoder", source.DisplayValue);
        Assert.False(source.NeedsSaving);
    }

    [Fact]
    public void ConfigurationUploadInABrowserReachesTheParameters()
    {
        var screen = Open("http://127.0.0.1/filing");

        // The upload holds one line in the owner-tag form, which sets the unit name.
        screen.FindComponents<InputFile>()[0].UploadFiles(InputFileContent.CreateFromText("Super.supunam,Truck 4", "Epsilon.config"));

        screen.WaitForAssertion(() => Assert.Equal("Truck 4", _system.SupervisorDevice.GetParameter("supunam").StringValue));
    }

    [Fact]
    public async Task ConfigFileDownloadHoldsOwnerTagLines()
    {
        // OnGet is expected to return a stream result, and the cast fails otherwise.
        var download = (FileStreamResult)new ConfigFileModel(_system).OnGet();

        var text = await new StreamReader(download.FileStream).ReadToEndAsync();

        // The download is split into lines by the platform newline, and one of them must be the
        // unit name's owner-tag line.
        Assert.Contains("Super.supunam,Epsilon", text.Split(Environment.NewLine));
        Assert.Equal("Epsilon.config", download.FileDownloadName);
    }

    [Fact]
    public void LogFileServesTheCurrentHoursLog()
    {
        // The name is built from the current hour, matching the file the page is expected to
        // serve.
        var log = Path.Combine(_system.ContentRootPath, $"log{DateTime.Now:yyyyMMddHH}.txt");
        File.WriteAllText(log, "started");

        var download = (PhysicalFileResult)new LogFileModel(Services.GetRequiredService<IHostEnvironment>()).OnGet();

        Assert.Equal(log, download.FileName);
        Assert.Equal("text/plain", download.ContentType);
    }

    [Fact]
    public async Task UpgradeUploadIsStoredBesideTheContentRoot()
    {
        // Stored packages live one folder above the content root. The marker is expected to be
        // removed by an upload.
        var marker = Path.Combine(_system.ContentRootPath, "..", "CfpUpgradeMarker");
        File.WriteAllText(marker, "");
        var upload = new MemoryStream("upgrade"u8.ToArray());
        var model = new UpgradeModel(Services.GetRequiredService<IHostEnvironment>())
        {
            UpgradeFile = new FormFile(upload, 0, upload.Length, "UpgradeFile", "CfpUpgrade.zip")
        };

        var answer = await model.OnPost();

        // After a successful upload the model redirects to the system page.
        Assert.Equal("/system", answer.Url);
        Assert.Equal("upgrade", File.ReadAllText(Path.Combine(_system.ContentRootPath, "..", "CfpUpgrade.zip")));
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public async Task UpgradeWithoutTheFormsTokenIsRefused()
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = _system.ContentRootPath });
        // Port 0 lets the host pick a free port, and the real address is read back from site.Urls.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddRazorPages().AddApplicationPart(typeof(UpgradeModel).Assembly);
        await using var site = builder.Build();
        site.MapRazorPages();
        await site.StartAsync();
        // Redirects are not followed, so a redirect would stay visible instead of turning into the
        // status of another page.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(site.Urls.First()) };
        var package = Path.Combine(_system.ContentRootPath, "..", "CfpUpgrade.zip");
        // A package written beforehand shows whether the refused post overwrote it.
        File.WriteAllText(package, "installed");

        var answer = await browser.PostAsync("/Upgrade",
            new MultipartFormDataContent { { new ByteArrayContent("other"u8.ToArray()), "UpgradeFile", "CfpUpgrade.zip" } });

        Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
        Assert.Equal("installed", File.ReadAllText(package));
    }

    protected override void Dispose(bool disposing)
    {
        // The system is disposed before the bUnit context.
        _system.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// The board with one serial port wired to a pseudo-terminal device.
/// </summary>
internal sealed class PtyPortHardware(SerialPortId ptyPort, PtyDevice device) : HardwareManager, IHardwareManager
{
    /// <summary>
    /// The new method hides the base one. Because the class lists IHardwareManager again, calls
    /// made through the interface reach this method, while calls made through a HardwareManager
    /// reference still reach the base. Every port other than ptyPort falls through to the base.
    /// </summary>
    public new SerialPortStream GetSerialPort(SerialPortId portId, int baud, int dataBits, Parity parity, StopBits stopbits, SerialPortMode mode) =>
        portId == ptyPort ? device.OpenTransportEnd() : base.GetSerialPort(portId, baud, dataBits, parity, stopbits, mode)!;
}
