/*
 * Windows host for runtimes. It refreshes the desktop registration version when a runtime is
 * selected, finds live app processes under an installation root, and starts a runtime executable
 * with optional arguments inside a disposable session.
 */
using System.Diagnostics;

namespace Dalrivel.Core;

public sealed class WindowsRuntimeHost(DesktopRegistrationPaths? registrationPaths = null) : IRuntimeHost
{
	public void RuntimeSelected(string installationRoot, Dalrivel.Contracts.ReleaseDescriptor release)
	{
		// On other operating systems, selecting a runtime does nothing here.
		if (OperatingSystem.IsWindows()) DesktopRegistration.RefreshVersion(installationRoot, release.Version, registrationPaths);
	}

	public bool IsRunning(string installationRoot)
	{
		// The trailing separator stops a root such as C:\App from matching C:\App2\DALRIVEL.exe.
		string root = FolderPaths.Normalize(installationRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		Process[] processes = Process.GetProcessesByName("DALRIVEL");
		try
		{
			foreach (Process process in processes)
			{
				// If a process exits during these checks, InvalidOperationException is ignored;
				// any other failure to read process state is turned into an IOException.
				try
				{
					if (process.HasExited) continue;
					string? executable = process.MainModule?.FileName ?? throw new IOException("App process path is unavailable");
					if (Path.GetFullPath(executable).StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
				}
				catch (InvalidOperationException) { if (!process.HasExited) throw new IOException("App process state is unavailable"); }
				catch (System.ComponentModel.Win32Exception exception) { throw new IOException("App process state is unavailable", exception); }
			}
			return false;
		}
		finally { foreach (Process process in processes) process.Dispose(); }
	}
	public IRuntimeSession Start(string executable, string? healthOperation, Dalrivel.Contracts.ProductInstallLink? installLink)
	{
		SafePath.NoLinks(executable);
		// With UseShellExecute false, ArgumentList quotes each argument separately, so an
		// operation id or URI with spaces stays one argument.
		ProcessStartInfo starter = new(executable) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(executable)! };
		if (healthOperation is not null) { starter.ArgumentList.Add("--launch-operation"); starter.ArgumentList.Add(healthOperation); }
		if (installLink is not null) { starter.ArgumentList.Add("--install-link"); starter.ArgumentList.Add(installLink.ToUri().AbsoluteUri); }
		// A null result from Start is treated as a failed launch.
		return new Session(Process.Start(starter) ?? throw new IOException("Could not start the selected runtime"));
	}
	private sealed class Session(Process process) : IRuntimeSession
	{
		public bool HasExited => process.HasExited;
		public void Dispose() => process.Dispose();
	}
}
