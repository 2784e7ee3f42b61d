/*
 * Handler for decoded plugin events; it can set consumed by reference.
 */
namespace Ixrodor.TVTest
{
	public delegate void PluginEventHandler(PluginEvents evt, PluginEventArgs args, ref bool consumed);
}
