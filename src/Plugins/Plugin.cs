/*
 * Declares a plug-in contract: identifying metadata plus initialize, update and uninitialize
 * methods.
 */
using System;

namespace Plugins
{
	
	public interface Plugin
	{
		string Title { get; }
		string Name { get; }
		Version Version { get; }
		string Type { get; }
		bool Initialize(object Init);
		bool Update(object Data);
		void Uninitialize();
	}
}
