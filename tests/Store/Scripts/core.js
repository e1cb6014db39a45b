// The core app's part of the test: the setup wizard, then the app, settings, internal and store
// pages as a user goes through them. Each step logs what came back; the test reads the log.
(function () {
    function log(m) { velveto.util.log(m); }
    function list(items, key) { var r = []; for (var i = 0; items && i < items.length; i++) r.push(key ? items[i][key] : items[i]); return r.join(','); }
    var email = 'user@example.org', notesNs = 'com.example.notes', proNs = 'com.example.pro';

    // The steps run one after the other; a step calls next() when its callbacks are done.
    var steps = [], initWaiters = {};
    function next() { var step = steps.shift(); if (step) step(); }
    // Scripts load after the call that loads them returns: the step goes on when the app's init ran.
    function whenInitialized(ns, f) { initWaiters[ns] = f; }

    function setup() {
        log('setup: wizard required ' + velveto.setup.isWizardRequired());
        log('setup: accounts ' + velveto.setup.getOutlookAccounts().join(','));
        var info = velveto.setup.validateAccountStore(email);
        log('setup: store choice ' + info.userChoiceRequired + ' ' + list(info.stores, 'name'));
        log('setup: proxy required ' + velveto.setup.isProxyRequired());
        velveto.setup.notifyWizardLaunch();
        velveto.store.categories(function (categories) { log('setup: categories before registering ' + categories.length); });
        velveto.setup.continueWithToken('12345678', function (status, message) {
            log('setup: token before registering ' + status + ' ' + message);
            velveto.setup.execute({ contactEmail: 'nobody@example.org', contactFirstName: 'No', contactLastName: 'Body' }, { store: '', loggingEnabled: true, subscribe: false }, function (status, message) {
                if (status >= 0) return;
                log('setup: unknown address ' + status + ' ' + message);
                velveto.setup.execute({ contactEmail: email, contactFirstName: 'Ute', contactLastName: 'User', aboutMe: 'tester' }, { store: '', loggingEnabled: true, subscribe: true }, function (status, message) {
                    log('setup: status ' + status + ' ' + message);
                    if (status === 70) {
                        velveto.setup.continueWithToken('wrong', function (status, message) { log('setup: typed token ' + status + ' ' + message); });
                    }
                    if (status === 100) {
                        log('setup: done, wizard required ' + velveto.setup.isWizardRequired());
                        velveto.app.on('appInit', function (app) {
                            var f = initWaiters[app.appNamespace];
                            delete initWaiters[app.appNamespace];
                            if (f) f(app);
                        });
                        next();
                    }
                });
            });
        });
    }

    steps.push(function app() {
        var apps = velveto.app.all(), states = [];
        for (var i = 0; i < apps.length; i++) states.push(apps[i].appNamespace + '=' + apps[i].active);
        log('app: all ' + states.join(','));
        log('app: get unknown ' + velveto.app.get('com.example.unknown'));
        var notes = velveto.app.get(notesNs);
        log('app: get ' + notes.title + ' ' + notes.version + ' missing ' + notes.getMissingAuthorizations().length);
        log('app: hooks ' + velveto.app.isHookRegistered(notesNs, 'RenderSettingsView') + ' ' + velveto.app.isHookRegistered(notesNs, 'RenderSidebarElement') + ' ' + velveto.app.isHookRegistered(notesNs, 'CreateRibbons'));
        log('app: higher ' + velveto.app.hasHigherVersion('1.0', '1.1') + ' ' + velveto.app.hasHigherVersion('1.10', '1.9'));
        velveto.app.callFunctionName(notesNs, 'ping', 'hello');
        velveto.app.callFunction(notesNs, function () { velveto.util.log('called in ' + velveto.app.getCurrentAppNamespace()); });
        var token = velveto.app.enterContext(notesNs);
        log('app: entered ' + velveto.app.getCurrentAppNamespace());
        velveto.app.leaveContext(token);
        log('app: left to ' + velveto.app.getCurrentAppNamespace());
        notes.deactivate();
        log('app: deactivated ' + velveto.app.get(notesNs).active);
        notes.activate();
        whenInitialized(notesNs, function () {
            log('app: activated ' + velveto.app.get(notesNs).active);
            log('app: done');
            next();
        });
        notes.load();
    });

    steps.push(function setting() {
        log('setting: html ' + velveto.setting.getSettingsHtml(notesNs));
        log('setting: saved ' + velveto.setting.saveSettings(notesNs, { color: 'green', size: 'l' }));
        log('setting: html after saving ' + velveto.setting.getSettingsHtml(notesNs));
        velveto.setting.setUserParameter('user.theme', 'dark');
        log('setting: user parameter ' + velveto.setting.getUserParameter('user.theme'));
        log('setting: sidebar ' + velveto.setting.getSidebarElements().join(','));
        velveto.setting.renderSidebarElement(notesNs, { id: 'sidebar' });
        log('setting: locales ' + list(velveto.setting.getSupportedLocales(), 'LocaleKey'));
        log('setting: log level ' + velveto.setting.getLogLevel() + ' ' + velveto.setting.getProjectSetting('logLevel'));
        log('setting: host url setting saved ' + velveto.setting.saveProjectSetting('velvetoHostUrl', 'http://elsewhere.example/api'));
        log('setting: unknown setting saved ' + velveto.setting.saveProjectSetting('noSuchSetting', '1'));
        log('setting: done');
        next();
    });

    steps.push(function internal() {
        log('internal: dev enabled ' + velveto.internal.isDevEnabled());
        log('internal: done');
        next();
    });

    var storeApps = {};
    steps.push(function store() {
        velveto.store.categories(function (categories) {
            log('store: categories ' + list(categories, 'name'));
            velveto.store.all(function (apps) {
                for (var i = 0; i < apps.length; i++) storeApps[apps[i].appNamespace] = apps[i];
                log('store: apps ' + list(apps, 'appNamespace'));
                log('store: install unpaid gives ' + velveto.app.install(storeApps[proNs]));
                velveto.store.activateApp(storeApps[proNs].id, storeApps[proNs].currentVersion.id, function (ok) {
                    log('store: activate unpaid ' + ok);
                    velveto.store.activateApp(storeApps[notesNs].id, storeApps[notesNs].currentVersion.id, function (ok) {
                        log('store: activate free ' + ok);
                        whenInitialized(notesNs, function () {
                            velveto.store.updateAppVersion(storeApps[notesNs].id, storeApps[notesNs].currentVersion.id);
                            next();
                        });
                        var updated = velveto.app.update(storeApps[notesNs]);
                        log('store: updated ' + updated.appNamespace + ' ' + updated.version);
                    });
                });
            });
        });
    });

    steps.push(function reviews() {
        var notesId = storeApps[notesNs].id;
        log('store: review with 7 stars gives ' + velveto.store.updateReview(notesId, { rating: 7, title: 'too good', comment: '' }, function () { }));
        velveto.store.updateReview(notesId, { rating: 4, title: ' Handy ', comment: 'Keeps my notes. ' }, function (ok) {
            log('store: reviewed ' + ok);
            velveto.store.loadReviews(notesId, function (reviews) {
                log('store: reviews ' + reviews.length + ' ' + reviews[0].rating + ' ' + reviews[0].title + ' by ' + reviews[0].userName);
                next();
            });
        });
    });

    steps.push(function billing() {
        var pro = storeApps[proNs];
        velveto.store.getPlans(function (plans) {
            log('store: plans ' + list(plans, 'name') + ' ' + plans[0].prices[0].price + ' ' + plans[0].prices[0].currency);
            velveto.store.updatePlan(plans[0].id, 'EUR', function (ok) {
                log('store: plan chosen ' + ok);
                velveto.store.getOwnPlan(function (plan) {
                    log('store: own plan ' + plan.name + ' ' + plan.currency);
                    velveto.store.updatePayment('tok_visa', '4242', 'visa', function (ok) {
                        log('store: payment updated ' + ok);
                        velveto.store.getPaymentDetails(function (details) {
                            log('store: payment ' + details.cardType + ' ' + details.last4);
                            velveto.store.loadPaymentHistory(function (invoices) {
                                log('store: invoices ' + invoices.length);
                                next();
                            });
                        });
                    });
                });
            });
        });
    });

    // The store page polls the usage until the plan allows the paid app (the test pays it).
    steps.push(function paid() {
        log('store: waiting for payment');
        var waiting = true;
        velveto.periodicCallback(1, function () {
            if (!waiting) return;
            velveto.store.getUsage(function (usage) {
                if (!waiting || usage.allowedAppCount < 2) return;
                waiting = false;
                log('store: usage allows ' + usage.allowedAppCount + ' apps');
                var installed = velveto.app.install(storeApps[proNs]);
                log('store: installed ' + installed.appNamespace + ' ' + installed.version);
                whenInitialized(proNs, function () {
                velveto.store.activateApp(storeApps[proNs].id, storeApps[proNs].currentVersion.id, function (ok) {
                    log('store: activate paid ' + ok);
                    velveto.store.loadPaymentHistory(function (invoices) {
                        log('store: invoices ' + invoices.length + ' ' + invoices[0].chargedAmount + ' ' + invoices[0].currency);
                        next();
                    });
                });
                });
                installed.load();
            });
        });
    });

    steps.push(function uninstall() {
        velveto.store.getLatestVersions(function (latest) {
            log('store: latest ' + list(latest, 'appNamespace'));
            velveto.store.deactivateApp(storeApps[proNs].id, function (ok) {
                log('store: deactivated at the store ' + ok);
                velveto.app.get(proNs).deactivate();
                velveto.store.getUsage(function (usage) {
                    log('store: usage ' + usage.activeAppCount + ' of ' + usage.allowedAppCount);
                    log('store: done');
                    next();
                });
            });
        });
    });

    setup();
})();
