/*
 * Shared by every page: call(type, data) posts data as JSON to /api/<type> with the session
 * ticket (the page's ?ticket= first, else the one the account page keeps in localStorage) and
 * returns the parsed answer. An answer with an error is shown in the page's #error and thrown.
 * Pages the game opens from a file:// URL reach the local service on 127.0.0.1:60080.
 */
var API = location.protocol === 'file:' ? 'http://127.0.0.1:60080' : '';

function $(id) { return document.getElementById(id); }
function param(name) { return new URLSearchParams(location.search).get(name); }
function ticket() { return param('ticket') || localStorage.getItem('ticket'); }
function op() { return Date.now().toString(36) + Math.random().toString(36).slice(2); }
function esc(text) { var d = document.createElement('div'); d.textContent = text == null ? '' : String(text); return d.innerHTML.replace(/"/g, '&quot;'); }

// Every page has a <p id="error">.
function say(text) { $('error').textContent = text || ''; }

// text/plain keeps a cross-origin post from a file:// page a simple request (the API reads any body).
async function call(type, data) {
    var body = Object.assign({}, data || {});
    if (ticket()) body.ticket = ticket();
    var response = await fetch(API + '/api/' + type, { method: 'POST', headers: { 'Content-Type': 'text/plain' }, body: JSON.stringify(body) })
        .catch(function (e) { say('The local service did not answer.'); throw e; });
    var answer = await response.json();
    if (!response.ok) { say(answer.error || response.statusText); throw new Error(answer.error); }
    say('');
    return answer;
}
