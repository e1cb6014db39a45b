// The core page turns com.example.posts.other off (as the store does after its call) once both post
// apps are loaded and that app has posted. Once it is unloaded, the page lists the feed: each root
// entry with its replies, the unloaded app's unrendered; then that app's entry by its id.
var feedApps = ['com.example.posts', 'com.example.posts.other'], feedTurnedOff = false;
var feedTimer = setInterval(function () {
    var loaded = feedApps.map(function (ns) { return velveto.app.isHookRegistered(ns, 'RenderNotification'); });
    if (!feedTurnedOff) {
        var posted = velveto.post.all(1).Items.some(function (p) { return p.appNamespace === feedApps[1]; });
        if (loaded[0] && loaded[1] && posted) { feedTurnedOff = true; velveto.app.get(feedApps[1]).deactivate(); }
        return;
    }
    if (loaded[1]) return;
    clearInterval(feedTimer);
    var page = velveto.feed.all();
    velveto.util.log('feed: ' + (page && page.Items.map(function (e) {
        return (e.contentHtml || e.content) + ' [' + (e.hierarchy || []).map(function (r) { return r.contentHtml || r.content; }).sort().join(', ') + ']';
    }).sort().join(' | ')));
    var other = page.Items.filter(function (e) { return e.appNamespace === feedApps[1]; })[0];
    velveto.util.log('feed entry: ' + velveto.feed.get(other.feedId).content);
}, 500);
