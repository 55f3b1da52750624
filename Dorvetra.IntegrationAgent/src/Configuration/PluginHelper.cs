/*
 * Creates a plugin object from a "Type, Assembly" name, loading the assembly from the plugins
 * folder under the working directory. For "My.Exporter, MyPlugins" it loads plugins/MyPlugins.dll
 * and creates My.Exporter through its parameterless constructor. A name without a comma, or a type
 * that is not a T, throws ApplicationException.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Dorvetra.IntegrationAgent.Configuration
{
	public static class PluginHelper
	{
		public static T GetInstance<T>(string typeName) where T : class
		{
			T instance = null;

			if (typeName.Contains(","))
			{
				// The type lookup ignores case; the assembly keeps its case, as file names may not.
				var info = typeName.Split(',').Select(p => p.Trim()).ToArray();
				var assembly = info[1].EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? info[1] : string.Format("{0}.dll", info[1]);
				var type = info[0];
				var path = Path.Combine("plugins", assembly);
				instance = Activator.CreateInstance(Assembly.LoadFrom(path).GetType(type, false, true)) as T;
			}

			if (instance == null)
			{
				throw new ApplicationException(string.Format("The plugin \"{0}\" does not implement the \"{1}\" interface.", typeName, typeof(T).Name));
			}

			return instance;
		}
	}
}
