using System;
using System.Reflection;

namespace Brimeto.AuthAPI
{
    public class UserStatus
    {
        public static UserStatus Status { get; } = new UserStatus();

        UserStatus() { }

        /// <summary>
        /// A lease manager for product, at the version of assembly. jwk is the product's public
        /// key (RSA JWK) that leases must be signed with; with needsLicense false the product is a
        /// free app and no lease is asked for.
        /// </summary>
        public LeaseManager LeaseManagerFromAssembly(string product, Assembly assembly, string jwk, bool needsLicense)
        {
            if (string.IsNullOrEmpty(product))
                throw new ArgumentException("A product name is needed", nameof(product));
            return new LeaseManager(product, VersionOf(assembly), jwk, needsLicense);
        }

        /// <summary>The informational version without its "+commit" part, else the assembly version.</summary>
        internal static string VersionOf(Assembly assembly)
        {
            if (assembly == null)
                return "0.0.0";
            string version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrEmpty(version))
            {
                int plus = version.IndexOf('+');
                return plus > 0 ? version.Substring(0, plus) : version;
            }
            return assembly.GetName().Version?.ToString() ?? "0.0.0";
        }
    }
}
