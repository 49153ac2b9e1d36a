// SharePoint Org Chart: prints the chart (the element chartClientId) under its title in a window of its own,
// with the page's style sheets so the chart keeps its look.
function spocpf(chartClientId, title) {
    var chart = document.getElementById(chartClientId);
    if (!chart) return;
    var heading = String(title).replace(/&/g, '&amp;').replace(/</g, '&lt;');
    var links = document.getElementsByTagName('link');
    var styles = '';
    for (var i = 0; i < links.length; i++) {
        if (links[i].rel == 'stylesheet') styles += '<link rel="stylesheet" type="text/css" href="' + links[i].href + '"/>';
    }
    var w = window.open('', 'SPOCPrint');
    w.document.write('<html><head><title>' + heading + '</title>' + styles + '</head><body><h2>' + heading + '</h2>'
        + '<div class="SPOCChart">' + chart.innerHTML + '</div></body></html>');
    w.document.close();
    w.focus();
    w.print();
}
