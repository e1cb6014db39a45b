/*
 * Upgrade step that, after the database upgrade, removes the bug tracker's App row from the main
 * database. It deletes only when exactly one row has that namespace; if there are none or several,
 * the table is left untouched.
 */
using System.Collections.Generic;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;

namespace miriDor.Controller.Upgrade
{
    class Migration04DeleteBugtracker : IUpgradeMigration
    {
        private IDataProvider provider;
        public Migration04DeleteBugtracker([MainProvider]IDataProvider dataProvider)
        {
            this.provider = dataProvider;
        }

        public void ExecuteMigration(UpgradeType type)
        {
            if (type == UpgradeType.PostDbUpgrade)
            {
                using (IDataContext context = provider.CreateDataContext(false))
                {
                    List<App> btApp = context.Fetch<App>(a => a.appNamespace == "com.velveto.bugtracker");
                    if (btApp != null && btApp.Count == 1)
                    {
                        context.Delete(btApp[0]);
                    }

                }
            }
        }

    }
}
