/*
 * Builds NPoco data contexts over SQLite. The constructor configures a factory once with a
 * DateMapper. Each CreateDataContext call opens a fresh Database from the connection provider's
 * names, applies that configuration, and wraps the database with the injected event publisher.
 */
using NPoco;

namespace miriDor.Model.DataProvider
{
    class PocoDataProvider : IDataProvider
    {
        private IConnectionProvider connectionProvider;
        private DatabaseFactory dbFactory;

        [Ninject.Inject]
        public Event.Core.IEventPublisher EventPublisher { get; set; }

        public PocoDataProvider(IConnectionProvider provider)
        {
            connectionProvider = provider;

            dbFactory = DatabaseFactory.Config(x =>
            {

                x.WithMapper(new DateMapper());
            });
        }

        public IDataContext CreateDataContext(bool noEvents = false, string appNamespace = "velveto")
        {
            Database db = new Database(connectionProvider.GetConnectionName(), DatabaseType.SQLite, System.Data.Common.DbProviderFactories.GetFactory(connectionProvider.GetProviderName()));
            dbFactory.Build(db);
            // noEvents becomes SkipApiEventHandler on the new context.
            return new PocoDataContext(db, EventPublisher) { SkipApiEventHandler = noEvents, AppNamespace = appNamespace };
        }
    }
}
