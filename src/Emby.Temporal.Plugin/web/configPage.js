define([], function () {
    'use strict';

    function url(path, params) {
        return ApiClient.getUrl('Temporal/' + path, params);
    }

    function send(type, path, data) {
        return ApiClient.ajax({
            type: type,
            url: url(path),
            data: data ? JSON.stringify(data) : undefined,
            contentType: 'application/json'
        });
    }

    /** Runs an API call behind the loading message; an error is shown with its message. */
    function call(promise, done) {
        Dashboard.showLoadingMsg();
        return promise.then(function (result) {
            Dashboard.hideLoadingMsg();
            if (done) {
                done(result);
            }
        }, function (error) {
            Dashboard.hideLoadingMsg();
            Dashboard.alert((error && error.message) || String(error));
        });
    }

    function cell(row, text) {
        row.insertCell().textContent = text === null || text === undefined ? '' : text;
    }

    function button(parent, text, onClick) {
        var element = document.createElement('button');
        element.type = 'button';
        element.textContent = text;
        element.addEventListener('click', onClick);
        parent.appendChild(element);
    }

    function showRun(section, result) {
        section.querySelector('.runResult').hidden = false;
        section.querySelector('.runCounts').textContent = 'Evaluated ' + result.Evaluated + ', changed ' + result.Changed +
            ', no-op ' + result.NoOp + ', unresolved ' + result.Unresolved + ', excluded ' + result.Excluded + '.';
        var rows = section.querySelector('.runItems');
        rows.innerHTML = '';
        result.Items.forEach(function (item) {
            var row = rows.insertRow();
            cell(row, item.ItemId);
            cell(row, item.CurrentDateCreated);
            cell(row, item.TargetDate);
            cell(row, item.ExcludedByLock ? 'excluded' : !item.IsResolved ? item.UnresolvedReason : item.WouldBeNoOp ? 'no-op' : '');
        });
    }

    function loadSnapshots(section, libraryId) {
        call(ApiClient.getJSON(url('Snapshots/' + libraryId)), function (snapshots) {
            var rows = section.querySelector('.snapshots');
            rows.innerHTML = '';
            snapshots.forEach(function (snapshot) {
                var row = rows.insertRow();
                var path = 'Snapshots/' + snapshot.SnapshotId;
                var reload = function () { loadSnapshots(section, libraryId); };
                cell(row, snapshot.Name);
                cell(row, snapshot.CreatedUtc);
                cell(row, snapshot.Pinned ? 'yes' : 'no');
                cell(row, snapshot.ItemCount);
                var actions = row.insertCell();
                button(actions, 'Restore', function () { call(send('POST', path + '/restore'), reload); });
                button(actions, snapshot.Pinned ? 'Unpin' : 'Pin', function () { call(send('POST', path + '/pin', { Pinned: !snapshot.Pinned }), reload); });
                button(actions, 'Delete', function () { call(send('DELETE', path), reload); });
                var link = document.createElement('a');
                link.href = url(path + '/export', { api_key: ApiClient.accessToken() });
                link.textContent = 'Export';
                actions.appendChild(link);
            });
        });
    }

    function renderLibrary(view, library, settings) {
        var section = view.querySelector('.libraryTemplate').content.firstElementChild.cloneNode(true);
        var form = section.querySelector('.ruleForm');
        var scopes = library.ItemTypeScope.split(', ');

        section.querySelector('.libraryName').textContent = library.LibraryName;
        section.querySelector('.orphaned').hidden = !library.IsOrphaned;
        section.querySelector('.lastRun').textContent = library.LastIncrementalRunUtc || 'never';
        form.elements.Enabled.checked = library.Enabled;
        form.querySelectorAll('[name=ItemTypeScope]').forEach(function (box) {
            box.checked = library.ItemTypeScope === 'All' || scopes.indexOf(box.value) !== -1;
        });
        form.elements.DateSource.value = library.DateSource;
        form.elements.OffsetDays.value = library.OffsetDays;
        form.elements.TimeOfDayPolicy.value = library.TimeOfDayPolicy;
        form.elements.RespectItemExclusions.checked = library.RespectItemExclusions;
        section.querySelector('.deleteRule').hidden = !library.IsOrphaned;
        section.querySelector('.dryRun').checked = settings.DryRunDefault;

        form.addEventListener('submit', function (e) {
            e.preventDefault();
            var checked = Array.prototype.filter.call(form.querySelectorAll('[name=ItemTypeScope]'), function (box) { return box.checked; });
            call(send('POST', 'Rules', {
                LibraryId: library.LibraryId,
                LibraryName: library.LibraryName,
                Enabled: form.elements.Enabled.checked,
                ItemTypeScope: checked.map(function (box) { return box.value; }).join(', ') || 'None',
                DateSource: form.elements.DateSource.value,
                OffsetDays: parseInt(form.elements.OffsetDays.value, 10),
                TimeOfDayPolicy: form.elements.TimeOfDayPolicy.value,
                RespectItemExclusions: form.elements.RespectItemExclusions.checked
            }), function () { load(view); });
        });
        section.querySelector('.deleteRule').addEventListener('click', function () {
            call(send('DELETE', 'Rules/' + library.LibraryId), function () { load(view); });
        });
        section.querySelector('.run').addEventListener('click', function () {
            var request = section.querySelector('.dryRun').checked
                ? ApiClient.getJSON(url('Preview/' + library.LibraryId))
                : send('POST', 'Run/' + library.LibraryId).then(function (response) { return response.json(); });
            call(request, function (result) { showRun(section, result); });
        });
        section.querySelector('.snapshotForm').addEventListener('submit', function (e) {
            e.preventDefault();
            call(send('POST', 'Snapshots', { LibraryId: library.LibraryId, Name: this.elements.Name.value }), function () {
                loadSnapshots(section, library.LibraryId);
            });
        });

        view.querySelector('.libraries').appendChild(section);
        loadSnapshots(section, library.LibraryId);
    }

    function load(view) {
        call(ApiClient.getJSON(url('PremiereStatus')), function (status) {
            view.querySelector('.premiereStatus').textContent = 'Emby Premiere: ' + (status.IsSupporter ? 'active' : 'not active');
        });
        call(Promise.all([ApiClient.getJSON(url('GlobalSettings')), ApiClient.getJSON(url('Libraries'))]), function (results) {
            var settings = results[0];
            var form = view.querySelector('.globalSettingsForm');
            form.elements.DryRunDefault.checked = settings.DryRunDefault;
            ['BatchSize', 'ThrottleMs', 'LogVerbosity', 'MaxSnapshotsPerLibrary', 'MaxSnapshotAgeDays'].forEach(function (name) {
                form.elements[name].value = settings[name];
            });
            view.querySelector('.libraries').innerHTML = '';
            results[1].forEach(function (library) {
                renderLibrary(view, library, settings);
            });
        });
    }

    return function (view) {
        var settingsForm = view.querySelector('.globalSettingsForm');
        settingsForm.addEventListener('submit', function (e) {
            e.preventDefault();
            var elements = settingsForm.elements;
            call(send('POST', 'GlobalSettings', {
                DryRunDefault: elements.DryRunDefault.checked,
                BatchSize: parseInt(elements.BatchSize.value, 10),
                ThrottleMs: parseInt(elements.ThrottleMs.value, 10),
                LogVerbosity: elements.LogVerbosity.value,
                MaxSnapshotsPerLibrary: parseInt(elements.MaxSnapshotsPerLibrary.value, 10),
                MaxSnapshotAgeDays: parseInt(elements.MaxSnapshotAgeDays.value, 10)
            }), function () { load(view); });
        });

        view.addEventListener('viewshow', function () {
            load(view);
        });
    };
});
