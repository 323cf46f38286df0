/*
 * Internal contract for emulating a subsystem: read a tag's text, or write a parameter to a tag.
 */
using System.Threading.Tasks;
using CfpLibrary.Parameters;
using CfpLibrary.SubSystems;

namespace CfpLibrary.Emulation;

internal interface ISubSystemEmulation
{
	public Task<string> Read(string tag);

	public Task Write(string tag, string parameter);
}
