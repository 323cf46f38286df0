/*
 * Serves the application's current configuration parameters as a downloadable plain-text file,
 * serialised into memory by ParameterStore.Save.
 */
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

using System.IO;

namespace CfpFrontEnd.Pages;

public class ConfigFileModel : PageModel
{
    private readonly ICfpApplication _system;

    public ConfigFileModel(ICfpApplication system) => _system = system;

    public ActionResult OnGet()
    {
        var file = new MemoryStream();

        ParameterStore.Save(file, Enumerable.Empty<string>(), _system.ConfigParameters);
        // Rewinds after writing so that the response streams from the start of the buffer and not
        // from its end.
        file.Position = 0;

        return new FileStreamResult(file, "text/plain")
        {
            FileDownloadName = "Epsilon.config"
        };
    }
}
