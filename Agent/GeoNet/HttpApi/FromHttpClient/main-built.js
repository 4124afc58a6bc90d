// The web client: lists the agent's projects from api/geonet/projects (served as app.js).
(function () {
    var status = document.getElementById('status');
    var body = document.querySelector('#projects tbody');

    function cell(row, text) {
        var td = document.createElement('td');
        td.textContent = text == null ? '' : text;
        row.appendChild(td);
    }

    var request = new XMLHttpRequest();
    request.open('GET', 'api/geonet/projects');
    request.setRequestHeader('Accept', 'application/json');
    request.onload = function () {
        if (request.status !== 200) {
            var message = request.statusText;
            try { var error = JSON.parse(request.responseText); message = error.ExceptionMessage || error.Message || message; } catch (e) { }
            status.textContent = 'Error: ' + message;
            return;
        }
        var projects = JSON.parse(request.responseText);
        projects.forEach(function (project) {
            var row = document.createElement('tr');
            cell(row, project.Name);
            cell(row, project.Description);
            cell(row, project.CreatedDateTime);
            body.appendChild(row);
        });
        status.textContent = projects.length + ' project(s)';
    };
    request.onerror = function () {
        status.textContent = 'Error: the agent cannot be reached';
    };
    request.send();
})();
