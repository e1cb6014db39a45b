// The paid app.
velveto.app.load('com.example.pro', {
    init: function () {
        velveto.util.log('pro: init');
        velveto.on('sync', function () { velveto.util.log('pro: sync'); });
    },
    lifecycle: function (evt) { velveto.util.log('pro: lifecycle ' + evt); }
});
