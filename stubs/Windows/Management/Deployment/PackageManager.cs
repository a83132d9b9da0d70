// Stands in for WinRT's Windows.Management.Deployment.PackageManager: the installed packages are the lines (package full names) of the file named by WINDOWS_PACKAGES, none without it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        public IEnumerable<Package> FindPackages()
        {
            var path = Environment.GetEnvironmentVariable("WINDOWS_PACKAGES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return Enumerable.Empty<Package>();
            }
            return File.ReadAllLines(path).Where(line => line.Trim().Length > 0).Select(line => new Package(line.Trim())).ToList();
        }
    }
}
