/*
 * Checks rules of the add-in's data, event and file classes in the test process itself. Paging
 * runs against a main database generated fresh in a temp file. The expression tests read the SQL
 * text and parameters a visitor builds from a lambda. The event tests register Listener instances,
 * each with one granted authorization and a namespace, on a new EventPublisher, and compare the
 * event types each one collected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.Events;
using miriDor.Controller.API.Exceptions;
using miriDor.Event.Core;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Model.EntityCore;
using miriDor.Model.Exceptions;
using miriDor.Settings;
using miriDor.Utilities;
using Xunit;

namespace velveto.Tests.Data
{
    /// <summary>The rules the data and UI APIs rest on, without the host.</summary>
    public class RuleTests
    {
        [Fact]
        public void PagesAreNumberedFromOneAndPagingGoesOnFromAPageReachedByPaging()
        {
            // A new file per run, deleted in finally whether Run passes or throws.
            string path = Path.Combine(Path.GetTempPath(), "velveto-paging-" + Guid.NewGuid().ToString("N") + ".db3");
            try
            {
                // Five lists at two per page give the pages a,b / c,d / e, so two NextPage calls
                // from page 1 reach page 3, which holds only e. The four ArgumentException entries
                // mean that paging past either end, asking for page 4 and asking for page 0 all
                // throw.
                Assert.Equal(new[] { "1 of 3, 5 items", "3: e", "back to 2", "next from last: ArgumentException", "previous from first: ArgumentException",
                                     "page 4 of 3: ArgumentException", "page 0: ArgumentException", "b or z: 1", "queried in this context: 5" }, new Paging().Run(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>Pages of a new main database.</summary>
        public class Paging
        {
            public string[] Run(string path)
            {
                new DatabaseGenerator().CreateDatabase(Constants.MainDatabaseName, path);
                using (var db = new PocoDataProvider(new SQLiteFileConnectionProvider(path)).CreateDataContext(true))
                {
                    foreach (string name in new[] { "a", "b", "c", "d", "e" })
                        db.Insert(new ContactList { listName = name });
                    PageEntity first = db.Page<ContactList>(1, 2);
                    // The third page is reached by paging rather than by number, which is the case
                    // going back with PreviousPage is checked from.
                    PageEntity third = db.NextPage<ContactList>(db.NextPage<ContactList>(first));
                    // 'queried in this context' counts the lists whose DataContext is db; 5 means
                    // every entity read back through Query carries the context it came from.
                    return new[]
                    {
                        first.CurrentPage + " of " + first.TotalPages + ", " + first.TotalItems + " items",
                        third.CurrentPage + ": " + string.Join(",", third.Items.Select(i => ((ContactList)i).listName)),
                        "back to " + db.PreviousPage<ContactList>(third).CurrentPage,
                        "next from last: " + Error(() => db.NextPage<ContactList>(third)),
                        "previous from first: " + Error(() => db.PreviousPage<ContactList>(first)),
                        "page 4 of 3: " + Error(() => db.Page<ContactList>(first, 4)),
                        "page 0: " + Error(() => db.Page<ContactList>(0, 2)),
                        "b or z: " + db.Page<ContactList>(l => l.listName == "b" || l.listName == "z", 1, 30).TotalItems,
                        "queried in this context: " + db.Query<ContactList>().Count(l => l.DataContext == db)
                    };
                }
            }

            /// <summary>
            /// Turns a paging call into its outcome: 'page N' if it returns, else the exception's
            /// type name. An unexpected success therefore shows up as a page number in the compared
            /// array.
            /// </summary>
            private static string Error(Func<PageEntity> page)
            {
                try
                {
                    return "page " + page().CurrentPage;
                }
                catch (Exception ex)
                {
                    return ex.GetType().Name;
                }
            }
        }

        [Fact]
        public void ExpressionsBecomeWhereClausesWithParameters()
        {
            // A literal null becomes IS NULL rather than a parameter, while the string "0" becomes
            // @0.
            var roots = Where<FeedEntry>(f => f.parentId == null || f.parentId == "0");
            Assert.Equal("WHERE ((parentId IS NULL) OR (parentId = @0))", roots.SQLWhereStatement);
            Assert.Equal(new object[] { "0" }, roots.ParameterList);

            string ns = "com.example.a";
            // Parameters are numbered in the order they occur: the captured ns is @0, and the enum
            // OwnUser is stored as its number, 1, in @1.
            var own = Where<Contact>(c => c.appNamespace == ns && c.status != ContactStatus.OwnUser);
            Assert.Equal("WHERE ((appNamespace = @0) AND (status != @1))", own.SQLWhereStatement);
            Assert.Equal(new object[] { ns, 1 }, own.ParameterList);

            var replies = Where<FeedEntry>(f => f.parentId != null);
            Assert.Equal("WHERE (parentId IS NOT NULL)", replies.SQLWhereStatement);
            Assert.Empty(replies.ParameterList);

            // DateTime.MaxValue.Date is evaluated to a value and passed as a parameter, not
            // written into the SQL.
            var beforeLastDay = Where<FeedEntry>(f => f.lastActivity < DateTime.MaxValue.Date);
            Assert.Equal("WHERE (lastActivity < @0)", beforeLastDay.SQLWhereStatement);
            Assert.Equal(new object[] { DateTime.MaxValue.Date }, beforeLastDay.ParameterList);

            // Unlike the literal null above, a captured variable holding null is not turned into
            // IS NULL: the visitor throws LinqException.
            string missing = null;
            Assert.Throws<LinqException>(() => Where<Contact>(c => c.contactId == missing));
        }

        private static SQLExpressionVisitor Where<T>(Expression<Func<T, object>> expression)
        {
            // The visitor gets the lambda's parameter name and then only its body. Because the
            // lambda returns object, each boolean body arrives wrapped in a boxing conversion.
            var visitor = new SQLExpressionVisitor(expression.Parameters[0].Name);
            visitor.Visit(expression.Body);
            return visitor;
        }

        [Fact]
        public void AnEventNeedingAnAuthorizationReachesOnlyAppsHoldingItInTheirNamespace()
        {
            var publisher = new EventPublisher();
            var full = new Listener("com.example.a", Authorization.Tasks, AuthorizationMode.Full);
            var read = new Listener("com.example.a", Authorization.Tasks, AuthorizationMode.Read);
            var write = new Listener("com.example.a", Authorization.Tasks, AuthorizationMode.Write);
            var contacts = new Listener("com.example.a", Authorization.Contacts, AuthorizationMode.Full);
            var other = new Listener("com.example.b", Authorization.Tasks, AuthorizationMode.Full);
            foreach (var listener in new[] { full, read, write, contacts, other })
            {
                publisher.RegisterEvent(EventType.TaskCreated, listener);
                publisher.RegisterEvent(EventType.EntityCreated, listener);
            }

            publisher.RaiseEvent(new TaskEvent(new TaskEventArguments(new Task { appNamespace = "com.example.a", externalId = "t1" }, ChangeType.New)));
            publisher.RaiseEvent(new EntityEvent(new EntityEventArguments(new ContactList(), ChangeType.New)));

            // The task of com.example.a reaches only the listeners of that namespace that hold
            // Tasks in Read or Full mode. Write alone, Contacts, or another namespace miss it,
            // while the ContactList event reaches all five.
            Assert.Equal(new[] { EventType.TaskCreated, EventType.EntityCreated }, full.Received.ToArray());
            Assert.Equal(new[] { EventType.TaskCreated, EventType.EntityCreated }, read.Received.ToArray());
            foreach (var listener in new[] { write, contacts, other })
                Assert.Equal(new[] { EventType.EntityCreated }, listener.Received.ToArray());
        }

        [Fact]
        public void AnAppUnloadedWhileItsUnloadEventRunsLeavesTheOtherHandlersTheirTurn()
        {
            var publisher = new EventPublisher();
            var unloaded = new Listener("com.example.a", Authorization.Tasks, AuthorizationMode.Full);
            var other = new Listener("com.example.b", Authorization.Tasks, AuthorizationMode.Full);
            // This handler is registered first and removes unloaded while AppUnload is being
            // raised. The assertion then checks that other, registered after it, still gets the
            // event.
            publisher.RegisterEvent(EventType.AppUnload, new InlineEventHandler(evt => publisher.RemoveHandler(h => h == unloaded)));
            publisher.RegisterEvent(EventType.AppUnload, unloaded);
            publisher.RegisterEvent(EventType.AppUnload, other);

            publisher.RaiseEvent(new miriDor.Controller.Events.AppUnloadedEvent("com.example.a"));

            Assert.Equal(new[] { EventType.AppUnload }, other.Received.ToArray());
        }

        [Fact]
        public void FileIdsMadeInARowDiffer()
        {
            Assert.Equal(100, Enumerable.Range(0, 100).Select(i => FilePermission.GetNewFileId()).Distinct().Count());
        }

        /// <summary>
        /// A test handler that is also an Authorizable. Its constructor grants one authorization
        /// built from an AppAuthorization entity, and Received records each handled event type in
        /// arrival order for the array comparisons above.
        /// </summary>
        private class Listener : Authorizable, IEventHandler
        {
            private readonly string ns;
            public readonly List<EventType> Received = new List<EventType>();

            public Listener(string ns, Authorization authorization, AuthorizationMode mode)
            {
                this.ns = ns;
                GrantAuthorization(JavascriptAuthorization.FromEntity(new AppAuthorization { appNamespace = ns, authorization = authorization, authorizationMode = mode }));
            }

            public override string GetNamespace() { return ns; }

            public void HandleEvent(AbstractEvent evt) { Received.Add(evt.EventType); }
        }

        [Fact]
        public void TrackedObjectsComeBackAsTheSameInstanceUntilReleased()
        {
            string file = Path.GetTempFileName();
            try
            {
                var registry = new TrackedObjectRegistry();
                var handle = new FileSystemFileHandle(file);
                string key = registry.RegisterObject(handle);
                // Registering the same handle again returns the key it already has.
                Assert.Equal(key, registry.RegisterObject(handle));
                Assert.Same(handle, registry.GetObject(key));
                handle.Dispose();
                // Disposing the handle releases it, after which the lookup throws exactly
                // Exception, since Assert.Throws checks the exact type.
                Assert.Throws<Exception>(() => registry.GetObject(key));

                var plain = new FolderHandle { folderId = "f1" };
                string plainKey = registry.RegisterObject(plain);
                Assert.NotEqual(key, plainKey);
                Assert.Same(plain, registry.GetObject(plainKey));
                // Keeps plain reachable through the lookups above, so they cannot depend on the
                // registry's own reference to it.
                GC.KeepAlive(plain);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void AppPathsStayInsideTheAppsFolder()
        {
            FileUtil.CheckAppPathForTraversal("com.example.a", "notes/today.txt");
            // Accepted because the .. only climbs back out of notes, which leaves the path inside
            // the app's folder.
            FileUtil.CheckAppPathForTraversal("com.example.a", "notes/../today.txt");
            Assert.Throws<APIException>(() => FileUtil.CheckAppPathForTraversal("com.example.a", "../com.example.b/secret.txt"));
            Assert.Throws<APIException>(() => FileUtil.CheckAppPathForTraversal("com.example.a", "..\\..\\data\\velvetoData.db3"));
            // The namespace itself is checked too: .. as the app namespace is rejected.
            Assert.Throws<APIException>(() => FileUtil.CheckAppPathForTraversal("..", "velvetoData.db3"));
        }
    }
}
