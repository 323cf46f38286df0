using AngleSharp.Dom;
using Bunit;
using CfpFrontEnd;
using CfpFrontEnd.Pages;
using CfpFrontEnd.Tools;
using CfpLibrary.Hardware;
using CfpLibrary.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace CfpTests;

/// <summary>
/// The real screens through the router, with the services registered as Program registers them.
/// </summary>
public class FrontEndTests : BunitContext
{
    private readonly EpsilonSystem _system;

    public FrontEndTests()
    {
        var hardware = new HardwareManager();
        _system = new EpsilonSystem(hardware, TestContentRoot.Create());
        Services.AddSingleton<IHardwareManager>(hardware);
        Services.AddSingleton(_system);
        Services.AddSingleton<ICfpApplication>(_system);
        Services.AddScoped<UIState>();
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    private IRenderedComponent<Routes> Open(string relativeUri)
    {
        Services.GetRequiredService<NavigationManager>().NavigateTo(relativeUri);
        return Render<Routes>();
    }

    private static void Touch(IRenderedComponent<Routes> screen, string selector, string text) =>
        screen.FindAll(selector).First(e => e.TextContent.Trim() == text).PointerDown(new PointerEventArgs());

    private static void TouchRow(IRenderedComponent<Routes> screen, string label) =>
        screen.FindAll("button.config-row").First(e => e.QuerySelector(".config-label")!.TextContent == label)
            .PointerDown(new PointerEventArgs());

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
        Touch(screen, ".text-key-holder button", "2\nABC");
        screen.Find(".text-edit-ok").PointerDown(new PointerEventArgs());

        Assert.Equal("EpsilonA", _system.SupervisorDevice.GetParameter("supunam").StringValue);
        Assert.Empty(screen.FindAll(".text-edit-grid"));
    }

    [Fact]
    public void ListEditReachesTheParameter()
    {
        var screen = Open("settings/0");

        TouchRow(screen, "Screen Saver");
        Assert.Equal("5 Minutes", screen.Find(".list-edit-option.current").TextContent);
        Touch(screen, ".list-edit-option", "10 Minutes");

        Assert.Equal("2", _system.SupervisorDevice.GetParameter("screensave").StringValue);
        Assert.Empty(screen.FindAll(".list-edit-grid"));
    }

    [Fact]
    public void BuildPageRefusesEditsUntilItsPasswordIsEntered()
    {
        var screen = Open("settings/9");
        Assert.NotNull(screen.Find(".title-lock.fa-lock"));

        TouchRow(screen, "Decode Type");
        Type(screen, "1234");
        TouchRow(screen, "Decode Type");
        Assert.Empty(screen.FindAll(".list-edit-grid"));
        Type(screen, "9999");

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
        screen.WaitForElement(".message-box");
        Touch(screen, ".message-button", "Yes");

        screen.WaitForAssertion(() => Assert.Equal("1234", _system.Idu.TransmitterFrequencyParameter.StringValue));
        Assert.Equal("1234", _system.ReceiverDevice.FrequencyParameter.StringValue);
        Assert.Empty(screen.FindAll(".message-box"));
    }

    [Fact]
    public void FilingStoresAndRecallsSettings()
    {
        var unitName = _system.SupervisorDevice.GetParameter("supunam");
        var screen = Open("filing");

        screen.FindAll("button")[1].PointerDown(new PointerEventArgs());
        screen.WaitForAssertion(() => Assert.Equal("Settings stored to 'Memory 1'", screen.Find(".message-text").TextContent));
        Touch(screen, ".message-button", "OK");
        unitName.SetValue("Other");
        screen.FindAll("button")[0].PointerDown(new PointerEventArgs());

        screen.WaitForAssertion(() => Assert.Equal("Settings loaded from 'Memory 1'", screen.Find(".message-text").TextContent));
        Assert.Equal("Epsilon", unitName.StringValue);
    }

    [Fact]
    public async Task AlarmsPageListsTheActiveAlarms()
    {
        await _system.DoPeriodicUpdate();

        var screen = Open("alarms");

        Assert.Contains(screen.FindAll(".alarm-list li"), li => li.TextContent == "The decoder m50 or uhd licence is incorrect");
    }

    [Fact]
    public async Task ConfigFileDownloadHoldsOwnerTagLines()
    {
        var download = (FileStreamResult)new ConfigFileModel(_system).OnGet();

        var text = await new StreamReader(download.FileStream).ReadToEndAsync();

        Assert.Contains("Super.supunam,Epsilon", text.Split(Environment.NewLine));
        Assert.Equal("Epsilon.config", download.FileDownloadName);
    }

    protected override void Dispose(bool disposing)
    {
        _system.Dispose();
        base.Dispose(disposing);
    }
}
