/*
 * Loads an assembly carried as a manifest resource of the executing assembly and lets the runtime
 * find it and its resources. The static constructor hooks AssemblyResolve and ResourceResolve
 * before calling Assembly.Load with the resource name. OnAssemblyResolve answers that load by
 * reading the resource, passing it through MG.J and loading the returned bytes. OnResourceResolve
 * returns the loaded assembly for any resource name it contains. Initialize is empty; calling it
 * only forces the static constructor to run.
 */
using System;
using System.Reflection;
using System.IO;

namespace A
{
	internal class EmbeddedAssemblyLoader
	{
		private static readonly Assembly s_EmbeddedAssembly;

		static EmbeddedAssemblyLoader()
		{
			AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(OnResourceResolve);
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);
			Assembly executingAssembly = Assembly.GetExecutingAssembly();
			string text = GetEmbeddedResourceName(executingAssembly);
			s_EmbeddedAssembly = Assembly.Load(text);
		}

		internal static void Initialize()
		{
		}

		private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
		{
			Assembly executingAssembly = Assembly.GetExecutingAssembly();
			string text = GetEmbeddedResourceName(executingAssembly);
			if (args.Name.StartsWith(text))
			{
				Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(text);
				byte[] value = MG.J(97L, manifestResourceStream);
				return Assembly.Load(value);
			}
			return null;
		}

		private static string GetEmbeddedResourceName(Assembly assembly)
		{
			string fullName = assembly.FullName;
			int num = fullName.IndexOf(',');
			if (num >= 0)
			{
				fullName = fullName.Substring(0, num);
			}
			// Keeps the simple name only, so "Lib, Culture=neutral" becomes "Lib&".
			return fullName + '&';
		}

		private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
		{
			Assembly embedded = s_EmbeddedAssembly;
			if (embedded != null)
			{
				string[] manifestResourceNames = s_EmbeddedAssembly.GetManifestResourceNames();
				for (int i = 0; i < manifestResourceNames.Length; i++)
				{
					if (manifestResourceNames[i] == args.Name)
					{
						return s_EmbeddedAssembly;
					}
				}
				return null;
			}
			return s_EmbeddedAssembly;
		}
	}
}
