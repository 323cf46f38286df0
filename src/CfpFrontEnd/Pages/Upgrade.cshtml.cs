/*
 * Takes an uploaded upgrade package by POST, writes it as CfpUpgrade.zip in the parent of the
 * content root, deletes the CfpUpgradeMarker file in that same folder, and then redirects to the
 * system page. A GET request only redirects home.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Hosting;

using Serilog;

using System.IO;
using System.Threading.Tasks;

namespace CfpFrontEnd.Pages;

/// <summary>
/// Raises the request body limit to 100,000,000 bytes so that large packages can be uploaded.
/// </summary>
[RequestSizeLimit(100000000)]
[ValidateAntiForgeryToken]
public class UpgradeModel : PageModel
{
    private readonly IHostEnvironment _environment;

    public UpgradeModel(IHostEnvironment environment)
    {
        _environment = environment;
    }

    public RedirectResult OnGet() => Redirect("/");

    [BindProperty] public IFormFile UpgradeFile { get; set; } = null!;

    public async Task<RedirectResult> OnPost()
    {
        Log.Information("Upgrade: POST");
        var upgradePath = Path.Combine(_environment.ContentRootPath, "..", "CfpUpgrade.zip");
        var markerFilePath = Path.Combine(_environment.ContentRootPath, "..", "CfpUpgradeMarker");
        // FileMode.Create overwrites any earlier package, and the using block closes the file
        // before the marker is deleted.
        using (var file = new FileStream(upgradePath, FileMode.Create))
        {
            await UpgradeFile.CopyToAsync(file);
        }
        // File.Delete does nothing when the marker does not exist.
        System.IO.File.Delete(markerFilePath);

        return Redirect("/system");
    }
}
