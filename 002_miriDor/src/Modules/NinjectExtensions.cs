using Ninject.Syntax;
using System;
using System.Linq;
using miriDor.Controller.Upgrade;

namespace miriDor.Modules
{
	// Extensions class for Module code re-usage
	// This adds a new Binding Option to the Ninject configuration, where the migration will only be bound, when the context has a given parameter.
	static class NinjectExtensions
	{
		/// <summary>
		/// Matches only requests carrying a parameter named "upgrade" whose value is an
		/// UpgradeParameter; compare decides which version parts must be equal on both ends.
		/// </summary>
		public static void WhenUpgrade<T>(this IBindingWhenInNamedWithOrOnSyntax<T> migr, Version from, Version to, VersionPart compare)
		{
			migr.When(
				req =>
				{
					var par = req.Parameters.SingleOrDefault(p => p.Name == "upgrade");
					if (par == null)
						return false;
					var pm = (UpgradeParameter)par.GetValue(req.ParentContext, req.Target);

					switch (compare)
					{
						case VersionPart.All:
							return from == pm.OldVersion && to == pm.NewVersion;
						// Ignores Minor, Build and Revision, so 1.0 to 2.0 also matches 1.4.7 to
						// 2.9.
						case VersionPart.Major:

							return
								from.Major == pm.OldVersion.Major &&
								to.Major == pm.NewVersion.Major;
						case VersionPart.MajorMinor:
							return
								from.Major == pm.OldVersion.Major &&
								from.Minor == pm.OldVersion.Minor &&
								to.Major == pm.NewVersion.Major &&
								to.Minor == pm.NewVersion.Minor;
						case VersionPart.MajorMinorBuild:
							return
								from.Major == pm.OldVersion.Major &&
								from.Minor == pm.OldVersion.Minor &&
								from.Build == pm.OldVersion.Build &&
								to.Major == pm.NewVersion.Major &&
								to.Minor == pm.NewVersion.Minor &&
								to.Build == pm.NewVersion.Build;
						// Any other VersionPart throws inside the condition, at resolution time
						// rather than at binding time.
						default:
							throw new NotSupportedException("This versionPart is not yet supported!");
					}
				});
		}
	}

}
