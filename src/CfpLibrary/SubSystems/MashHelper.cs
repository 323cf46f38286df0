/*
 * Reads and writes only the parameters marked IsMashParameter, addressing each by its module and
 * path. Reads choose a get command from the parameter's group and load the reply into the
 * parameter; writes send one "CMER" per parameter, then one "CSAV" per distinct module.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CfpLibrary.DORRIVIO;
using CfpLibrary.Parameters;
using Serilog;

namespace CfpLibrary.SubSystems;

public class MashHelper
{
   private readonly ITransport _transport;

   public MashHelper(ITransport transport)
   {
      _transport = transport;
   }

   /// <summary>
   /// Each read is tried on its own: a failure is logged and the loop moves on, so exceptions never
   /// leave this method.
   /// </summary>
   public async Task ReadMashParameters(IEnumerable<CfpParameter> parameters)
   {
      foreach (var parameter in parameters.Where(p => p.IsMashParameter))
      {
         try
         {
            await ReadParameter(parameter);
         }
         catch (System.Exception ex)
         {
            Log.Error(ex, "Error reading parameter {Tag}", parameter.Tag);
         }
      }
   }

   /// <summary>
   /// Failures are not caught here, so a failed "CMER" stops the method before any "CSAV". The set
   /// removes duplicate modules: three parameters in two modules give three writes and two saves.
   /// </summary>
   public async Task WriteMashParameters(IEnumerable<CfpParameter> parameters)
   {
      var writtenModules = new HashSet<string>();

      //first, write any parameters that aren't save commands
      foreach (var parameter in parameters.Where(p => p.IsMashParameter))
      {
         Log.Information("MashWrite: {Tag} : {Value}", parameter.Tag, parameter.TransmitValue);
         var mashValue = new MashValue()
         {
            module = parameter.MashModule, path = parameter.MashPath, value = parameter.TransmitValue
         };

         await _transport.SendCommandAsync<string>(CommandDirection.Write, "CMER", mashValue, parameter.Type);
         writtenModules.Add(parameter.MashModule);
      }

      //now save all the modules that have been written
      foreach (var module in writtenModules)
      {
         Log.Information("MashWrite: Saving module {Module}", module);
         var mashValue = new MashValue
         {
            module = module
         };

         await _transport.SendCommandAsync<string>(CommandDirection.Write, "CSAV", mashValue);
      }
   }

   /// <summary>
   /// Global and Config parameters use "CGET" and Status parameters use "SGET"; an Invalid group
   /// throws, which ReadMashParameters logs.
   /// </summary>
   private async Task ReadParameter(CfpParameter parameter)
   {
      var cgiCommand = "";
      switch (parameter.Group)
      {
         case DorrivioParameterGroup.Global:
         case DorrivioParameterGroup.Config:
            cgiCommand = "CGET";
            break;
         case DorrivioParameterGroup.Status:
            cgiCommand = "SGET";
            break;
         case DorrivioParameterGroup.Invalid:
            throw new System.ArgumentOutOfRangeException("Cannot do parameter read for param " + parameter.Tag);
      }


      var mashValue = new MashValue
      {
         module = parameter.MashModule, path = parameter.MashPath
      };

      var val = await _transport.SendCommandAsync<string>(CommandDirection.Read, cgiCommand, mashValue);
      // The raw string reply is handed to LoadValue, which sets the parameter's value.
      parameter.LoadValue(val);
   }
}
