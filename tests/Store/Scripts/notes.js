// The free app: settings hooks, a sidebar hook, a periodic callback, the sync event; {version} is
// the package's version.
var notesTicks = 0;
velveto.app.load('com.example.notes', {
    init: function () {
        velveto.util.log('notes {version}: init');
        if (!velveto.setting.getAppParameter('color')) velveto.setting.setAppParameter('color', 'blue');
        velveto.util.log('notes {version}: settings ' + JSON.stringify(velveto.setting.getAppParameters()));
        velveto.addHook('RenderSidebarElement', function (container) { velveto.util.log('notes {version}: sidebar in ' + container.id); });
        try { velveto.app.all(); velveto.util.log('notes {version}: core api allowed'); } catch (e) { velveto.util.log('notes {version}: core api refused: ' + e); }
        velveto.periodicCallback(1, function () { notesTicks++; if (notesTicks === 1) velveto.util.log('notes {version}: first tick'); });
        velveto.on('sync', function () { velveto.util.log('notes {version}: sync'); });
    },
    lifecycle: function (evt, oldVersion, newVersion) { velveto.util.log('notes {version}: lifecycle ' + evt + (oldVersion ? ' ' + oldVersion + '->' + newVersion : '')); },
    RenderSettingsView: function () { return '<input name="color" value="' + velveto.setting.getAppParameter('color') + '">'; },
    SaveSettings: function () {
        for (var i = 0; i < arguments.length; i++) velveto.setting.setAppParameter(arguments[i].key, arguments[i].value.toUpperCase());
        return true;
    },
    ping: function (p) { velveto.util.log('notes {version}: ping ' + p); }
});
