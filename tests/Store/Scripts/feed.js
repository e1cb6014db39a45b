// The core page lists the feed once the posts app is loaded (feed.all is null before): each root
// entry with its replies.
var feedTimer = setInterval(function () {
    var page = velveto.feed.all();
    if (!page) return;
    clearInterval(feedTimer);
    velveto.util.log('feed: ' + page.Items.map(function (e) {
        return e.contentHtml + ' [' + (e.hierarchy || []).map(function (r) { return r.contentHtml; }).sort().join(', ') + ']';
    }).sort().join(' | '));
}, 500);
