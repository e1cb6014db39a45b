/*
 * Keeps an in-memory cache of app modules keyed by namespace and keeps it in step with the
 * database and each app's XML module file. LoadApps and LoadApp read rows into the cache and
 * compare the authorizations the XML declares with the stored ones. InstallApp, Upgrade and
 * SetupApps write module XML into the database and then reload each app through LoadApp.
 * ActivateApp, DeactivateApp and AuthorizeApp change the cached entity and persist it, and
 * CopyAppState sets activation from a store usage record and raises load and unload events. Most
 * methods that take a namespace throw ArgumentException unless that namespace is already cached,
 * so LoadApps or an install has to run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using miriDor.Controller.API.Entities;
using miriDor.Controller.Events;
using miriDor.Event.Core;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Model.EntityCore;
using miriDor.Settings;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.API.Apps
{
    internal class AppFacade
    {
        private IDataProvider dataProvider;
        private IEventPublisher eventPublisher;

        /// <summary>
        /// Cache of app entities keyed by namespace, and the only source for GetApp, ActiveAppCount
        /// and the activation checks. LoadApp and InstallApp replace whole entries; they do not
        /// merge into them.
        /// </summary>
        private Dictionary<string, App> appEntities;
        /// <summary>
        /// For each namespace, the authorizations the module XML declares that are absent from the
        /// database, as computed by LoadApp. AuthorizeApp removes the entry once it has stored the
        /// XML set.
        /// </summary>
        private Dictionary<string, List<AppAuthorization>> missingAuthorizations;

        public AppFacade([MainProvider] IDataProvider dataProvider, IEventPublisher publisher)
        {
            this.dataProvider = dataProvider;
            this.eventPublisher = publisher;

            this.appEntities = new Dictionary<string, App>();
            this.missingAuthorizations = new Dictionary<string, List<AppAuthorization>>();
        }

        /// <summary>
        /// Counts cached entities only, not database rows. With three cached apps of which two are
        /// active the result is 2, and it is 0 before anything has been loaded.
        /// </summary>
        public int ActiveAppCount
        {
            get
            {
                int count = 0;
                foreach (App appEntity in appEntities.Values)
                {
                    if (appEntity.active)
                        count++;
                }
                return count;
            }
        }

        public void LoadApps()
        {  
            using (var dataContext = dataProvider.CreateDataContext(false, "velveto"))
            {
                var apps = dataContext.Fetch<App>();

                //Load every app. If an app cannot be loaded, it is disabled
                //Otherwise it will cause an exception every time velveto is started
                foreach (App app in apps)
                {
                    try
                    {
                        // LoadApp opens its own data context and fetches this row again by
                        // namespace. The row from this loop is kept only so it can be deactivated
                        // if loading fails.
                        this.LoadApp(app.appNamespace);
                    }
                    catch (Exception e)
                    {
                        Logger.LogWithException("AppLoad: Error while loading app " + app.title + "(" + app.appNamespace + "). App deactivated!", e, LogLevel.enduser, Severity.error);
                        // Only the database row is marked inactive. A failing app is not cached,
                        // because LoadApp stores the entity only after every earlier step has
                        // succeeded.
                        app.active = false;
                        dataContext.Update(app);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a full entity from its row, its authorization rows, its OAuth services with their
        /// scopes and the script files from its XML module. It then caches the entity, replacing
        /// any earlier entry, and returns that same cached instance. It throws ArgumentException
        /// when no row has this namespace.
        /// </summary>
        public App LoadApp(string appNamespace)
        {
            using(var dataContext = dataProvider.CreateDataContext(false, "velveto"))
            {
                //Load module
                var app = dataContext.Fetch<App>(a => a.appNamespace == appNamespace).FirstOrDefault();

                if (app == null)
                {
                    throw new ArgumentException(string.Format(ErrorTexts.AppNamespaceInvalid, appNamespace));
                }

                //Load related rows
                app.authorizations = dataContext.Fetch<AppAuthorization>(a => a.appNamespace == app.appNamespace);
                var services = dataContext.Fetch<AppOauthService>(s => s.appNamespace == app.appNamespace);
                app.oauthServices = new Dictionary<string, AppOauthService>();
                // Services are keyed by serviceName, so a later row with the same name replaces an
                // earlier one in the dictionary.
                foreach(AppOauthService service in services)
                {
                    service.scope = dataContext.Fetch<AppOauthScope>(s => s.appNamespace == service.appNamespace && s.serviceName == service.serviceName);
                    app.oauthServices[service.serviceName] = service;
                }

                // The XML module file is read again on every load, and scriptFiles come only from
                // the XML, never from the database.
                App xmlApp = App.LoadFromXml(app.moduleFile);
                app.scriptFiles = xmlApp.scriptFiles;

                // Example: the XML declares A, B and C and the database holds A and B, so the
                // stored list is [C] and IsAuthorized is not set here. The comparison uses
                // whatever equality AppAuthorization defines, and the list is stored even when it
                // is empty.
                missingAuthorizations[app.appNamespace] = xmlApp.authorizations.Except(app.authorizations).ToList();
                
                if(missingAuthorizations[app.appNamespace].Count == 0)
                {
                    app.IsAuthorized = true;
                }

                this.appEntities[appNamespace] = app;

                return app;
            }
        }

        /// <summary>
        /// Reads the XML first to get the namespace and version, writes its OAuth services and
        /// scopes, saves the app row, then reloads the full entity through LoadApp. Whether this
        /// counts as an update depends on the cache, not the database. Authorization rows are not
        /// written here; AuthorizeApp does that, so an app that declares authorizations comes back
        /// unauthorized.
        /// </summary>
        public App InstallApp(string xmlPath)
        {
            bool newInstall = false;
            string oldVersion = null;
            //Load app first to set namespace/version
            var newApp = App.LoadFromXml(xmlPath);
            using (var dataContext = dataProvider.CreateDataContext(false, "velveto"))
            {

                //Check updates
                App oldApp = null;
                if (appEntities.ContainsKey(newApp.appNamespace))
                {
                    oldApp = appEntities[newApp.appNamespace];
                    oldVersion = oldApp.version;
                }
                else
                {
                    newInstall = true;
                }
                // The cache briefly holds the bare XML entity; LoadApp below replaces it with the
                // fully loaded one.
                appEntities[newApp.appNamespace] = newApp;

                //Update database
                if (oldApp == null || oldApp.oauthServices == null || oldApp.oauthServices.Count == 0)
                {
                    //No services. Insert all services now, not necessary to check for update
                    if(newApp.oauthServices != null)
                    {
                        foreach (AppOauthService srv in newApp.oauthServices.Values)
                        {
                            dataContext.Insert(srv);
                            if (srv.scope != null)
                            {
                                foreach (AppOauthScope scp in srv.scope)
                                {
                                    dataContext.Insert(scp);
                                }
                            }
                        }
                    }
                    
                }
                else if(newApp.oauthServices != null && newApp.oauthServices.Count > 0)
                {
                    foreach (AppOauthService srv in newApp.oauthServices.Values)
                    {
                        // Services new in this version are inserted. Existing services have their
                        // scopes deleted and reinserted from the XML, their OAuth columns updated,
                        // and their scope list re-read. Services that were in the old app but not
                        // in the new one are left untouched.
                        if(!oldApp.oauthServices.ContainsKey(srv.serviceName))
                        {
                            dataContext.Insert(srv);
                            if (srv.scope != null)
                            {
                                foreach (AppOauthScope scp in srv.scope)
                                {
                                    dataContext.Insert(scp);
                                }
                            }
                        }
                        else
                        {
                            //Delete old scopes
                            dataContext.Execute("DELETE FROM " + Entity.GetTableName<AppOauthScope>() + " WHERE " + Entity.GetColumnName<AppOauthScope>(scp => scp.appNamespace) + " = @0 AND " + Entity.GetColumnName<AppOauthScope>(scp => scp.serviceName) + " = @1", newApp.appNamespace, srv.serviceName);
                            //Insert new scope
                            if (srv.scope != null)
                            {
                                // The scopes are reinserted only after the delete above, so scopes
                                // dropped from the XML disappear and there are no duplicate rows
                                // for scopes that remain.
                                foreach (AppOauthScope scope in srv.scope)
                                {
                                    dataContext.Insert(scope);
                                }
                            }
                            //Update service
                            dataContext.Update(srv, new string[] 
                            { 
                                Entity.GetColumnName<AppOauthService>(s => s.authorizationMethod),
                                Entity.GetColumnName<AppOauthService>(s => s.authorizationUrl),
                                Entity.GetColumnName<AppOauthService>(s => s.clientId),
                                Entity.GetColumnName<AppOauthService>(s => s.clientSecret),
                                Entity.GetColumnName<AppOauthService>(s => s.oauthVersion),
                                Entity.GetColumnName<AppOauthService>(s => s.requestMethod),
                                Entity.GetColumnName<AppOauthService>(s => s.requestUrl),
                                Entity.GetColumnName<AppOauthService>(s => s.signatureMethod),
                                Entity.GetColumnName<AppOauthService>(s => s.tokenMethod),
                                Entity.GetColumnName<AppOauthService>(s => s.tokenUrl)
                            });

                            //Fill scope
                            srv.scope = dataContext.Fetch<AppOauthScope>(s => s.appNamespace == newApp.appNamespace && s.serviceName == srv.serviceName);
                        }
                    }
                }

                //Always update active value throughout setup an app
                if(oldApp != null)
                {
                    // Carries the cached active flag over, so reinstalling does not change
                    // activation. A new install keeps whatever active value the XML entity holds.
                    newApp.active = oldApp.active;
                }

                //Update row
                dataContext.Save(newApp);

                //newApp is missing useful entries. Load full entity to provide all values
                App fullApp = LoadApp(newApp.appNamespace);

                // New namespaces get WasInstalled. Otherwise OldVersion is set whenever an earlier
                // cached entry existed, even if its version equals the new one.
                if (newInstall)
                    fullApp.WasInstalled = newInstall;
                else if(oldVersion != null)
                {
                    fullApp.OldVersion = oldVersion;
                }

                return fullApp;
            }
            
        }

        /// <summary>
        /// Fetches the database rows before installing so their versions can be compared
        /// afterwards. Example: a row at version 1.0 and an XML at 1.1 give OldVersion "1.0" on the
        /// returned entity, which is the cached one. An XML that fails to install is logged and
        /// skipped.
        /// </summary>
        public void Upgrade(string path)
        {
            var xmlFiles = Directory.EnumerateFiles(path, "*.xml", SearchOption.TopDirectoryOnly);

            using (var dataContext = dataProvider.CreateDataContext(false, "velveto"))
            {
                List<App> oldApps = dataContext.Fetch<App>();

                var newApps = new List<App>();
                foreach (string xml in xmlFiles)
                {
                    try
                    {
                        App newApp = InstallApp(xml);
                        newApps.Add(newApp);
                    }
                    catch (Exception e)
                    {
                        Logger.LogWithException("Error while loading app module " + xml, e, LogLevel.enduser, Severity.error);
                    }
                }

                
                //Find all apps that were upgraded
                var upgradedApps = newApps.Where((App a) =>
                {
                    // The Where is evaluated lazily by the foreach below. SingleOrDefault throws
                    // if two fetched rows share a namespace.
                    App oldApp = oldApps.SingleOrDefault((App o) => { return o.appNamespace == a.appNamespace; });
                    if (oldApp != null && oldApp.version != a.version)
                        return true;
                    return false;
                });
                foreach (App app in upgradedApps)
                {
                    App oldApp = oldApps.SingleOrDefault((App o) => { return o.appNamespace == app.appNamespace; });
                    // oldApp is non-null here because the filter above only lets through apps that
                    // have a matching row.
                    app.OldVersion = oldApp.version;
                }
            }
        }

        /// <summary>
        /// Clears all four app tables, then installs, authorizes and activates every XML file in
        /// the top folder only. The cache is not cleared, so a namespace that is still cached goes
        /// down InstallApp's update path and keeps its cached active flag; Reset clears the cache.
        /// </summary>
        public void SetupApps(string path)
        {
            var xmlFiles = Directory.EnumerateFiles(path, "*.xml", SearchOption.TopDirectoryOnly);
            using (var dataContext = dataProvider.CreateDataContext(false, "velveto"))
            {
                //Delete everything. This will trigger a clean install & activation
                //of every app module
                dataContext.Clear<App>();
                dataContext.Clear<AppAuthorization>();
                dataContext.Clear<AppOauthService>();
                dataContext.Clear<AppOauthScope>();
                foreach (string xml in xmlFiles)
                {
                    try
                    {
                        App app = InstallApp(xml);
                        // This order is required: AuthorizeApp and ActivateApp throw unless the
                        // namespace is cached, and InstallApp is what puts it there.
                        AuthorizeApp(app.appNamespace);
                        ActivateApp(app.appNamespace);
                    }
                    catch (Exception e)
                    {
                        Logger.LogWithException("Error while loading app module " + xml, e, LogLevel.enduser, Severity.error);
                    }
                }
            }
            
            
        }

        /// <summary>
        /// Throws for an uncached namespace. For an app that is already active it only logs and
        /// returns, without saving. Otherwise the cached flag is changed first and the entity is
        /// then saved.
        /// </summary>
        public void ActivateApp(string appNamespace)
        {
            if (!appEntities.ContainsKey(appNamespace))
            {
                throw new ArgumentException(string.Format(ErrorTexts.AppNamespaceInvalid, appNamespace));
            }

            if (appEntities[appNamespace].active)
            {
                Logger.Log("App " + appNamespace + " is already active", LogLevel.enduser, false, Severity.info, "velveto");
                return;
            }

            appEntities[appNamespace].active = true;
            using (var dataContext = dataProvider.CreateDataContext(false, "velveto"))
            {
                dataContext.Save(appEntities[appNamespace]);
            }
        }

        /// <summary>
        /// Mirror of ActivateApp: it throws for an unknown namespace, logs and returns if the app
        /// is already inactive, and otherwise clears the flag and saves.
        /// </summary>
        public void DeactivateApp(string appNamespace)
        {
            if (!appEntities.ContainsKey(appNamespace))
            {
                throw new ArgumentException(string.Format(ErrorTexts.AppNamespaceInvalid, appNamespace));
            }

            if (!appEntities[appNamespace].active)
            {
                Logger.Log("App " + appNamespace + " is already inactive", LogLevel.enduser, false, Severity.info, "velveto");
                return;
            }

            appEntities[appNamespace].active = false;
            using (var dataContext = dataProvider.CreateDataContext(false, "velveto"))
            {
                dataContext.Save(appEntities[appNamespace]);
            }


        }

        /// <summary>
        /// Replaces every stored authorization row for the namespace with those the current XML
        /// module declares, then clears the missing list and marks the app authorized. If the XML
        /// declares no authorizations, no rows remain but the app is still marked authorized.
        /// </summary>
        public void AuthorizeApp(string appNamespace)
        {
            if (appEntities.ContainsKey(appNamespace))
            {
                using (var dataContext = dataProvider.CreateDataContext(false, "velveto"))
                {
                    dataContext.Execute("DELETE FROM " + Entity.GetTableName<AppAuthorization>() + " WHERE " + Entity.GetColumnName<AppAuthorization>(auth => auth.appNamespace) + " = @0", appNamespace);
                    App newApp = App.LoadFromXml(appEntities[appNamespace].moduleFile);
                    if (newApp.authorizations != null)
                    {
                        foreach (AppAuthorization auth in newApp.authorizations)
                        {
                            dataContext.Insert(auth);
                        }
                    }

                    // With the entry removed, GetMissingAuthorization returns a new empty list for
                    // this namespace.
                    missingAuthorizations.Remove(appNamespace);
                    appEntities[appNamespace].IsAuthorized = true;
                    appEntities[appNamespace].authorizations = newApp.authorizations;
                }
            }
            else
            {
                throw new ArgumentException(string.Format(ErrorTexts.AppNamespaceInvalid, appNamespace));
            }
        }

        /// <summary>
        /// For each cached namespace except "velveto", finds the usage entry for that app. Active
        /// usage activates the app and raises AppLoadedEvent; missing or inactive usage deactivates
        /// it and raises AppUnloadedEvent. Events are raised only when the state actually changes,
        /// and SingleOrDefault throws if two usage entries match one namespace.
        /// </summary>
        internal void CopyAppState(StoreUsage appUsage)
        {
            // Enumerating Keys stays valid because ActivateApp and DeactivateApp change cached
            // entity values and never add or remove keys.
            foreach (string ns in appEntities.Keys)
            {
                if (ns == "velveto")
                    continue;
                StoreAppUsage usage = appUsage.usedApps.SingleOrDefault((StoreAppUsage usg) =>
                {
                    return usg.app.appNamespace == ns;
                });

                if (usage == null || !usage.isActive)
                {
                    //The app is not used! Deactivate app
                    if (appEntities[ns].active)
                    {
                        DeactivateApp(ns);
                        eventPublisher.RaiseEvent(new AppUnloadedEvent(ns));
                    }
                }

                if (usage != null && usage.isActive && !appEntities[ns].active)
                {
                    ActivateApp(ns);
                    eventPublisher.RaiseEvent(new AppLoadedEvent(appEntities[ns]));
                }
            }
        }


        /// <summary>
        /// Returns the cached instance itself, so a caller that changes it changes the cache.
        /// </summary>
        public App GetApp(string appNamespace)
        {
            if (!appEntities.ContainsKey(appNamespace))
            {
                throw new ArgumentException(string.Format(ErrorTexts.AppNamespaceInvalid, appNamespace));
            }
            return appEntities[appNamespace];
        }

        /// <summary>
        /// Returns a snapshot array; adding or removing cache entries later does not affect it.
        /// </summary>
        public App[] GetApps()
        {
            return this.appEntities.Values.ToArray<App>();
        }

        /// <summary>
        /// For a known namespace it returns the stored list itself, not a copy; an unknown
        /// namespace gets a new empty list.
        /// </summary>
        public List<AppAuthorization> GetMissingAuthorization(string appNamespace)
        {
            if (missingAuthorizations.ContainsKey(appNamespace))
            {
                return missingAuthorizations[appNamespace];
            }
            else
            {
                return new List<AppAuthorization>();
            }
        }

        public bool IsAppExisting(string appNamespace)
        {
            return this.appEntities.ContainsKey(appNamespace);
        }

        /// <summary>
        /// Empties only the in-memory state; database rows stay, and LoadApps can rebuild the cache
        /// from them.
        /// </summary>
        public void Reset()
        {
            appEntities.Clear();
            missingAuthorizations.Clear();
        }

        /// <summary>
        /// Re-reads the row and the XML and replaces the cached entity. It throws when no database
        /// row has this namespace.
        /// </summary>
        internal void RefreshAppEntity(string appNamespace)
        {
            LoadApp(appNamespace);
        }
    }
}
