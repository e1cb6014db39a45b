// A burst of log lines as the page starts; they are sent remotely once remote logging is on.
for (var i = 1; i <= 300; i++) velveto.util.log('burst: line ' + i);
