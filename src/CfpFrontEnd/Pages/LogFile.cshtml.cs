/*
 * Returns the current hour's log file from the content root as plain text, named from the server's
 * local time.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Hosting;
using System.IO;

namespace CfpFrontEnd.Pages;

[IgnoreAntiforgeryToken]
public class LogFileModel : PageModel
{
    private readonly IHostEnvironment _environment;

    public LogFileModel(IHostEnvironment environment) => _environment = environment;

    public ActionResult OnGet()
    {
        var time = DateTime.Now;
        // The name carries year, month, day and hour, so every hour maps to its own file.
        var file = Path.Combine(_environment.ContentRootPath, $"log{time:yyyyMMddHH}.txt");

        return new PhysicalFileResult(file, "text/plain");
    }
}
