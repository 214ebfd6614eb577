/*
 * A window that lists call sessions and shows one session's details, driven from outside: the
 * owner pushes the list with ApplySessionList and the chosen session with ApplySession. A click in
 * the list only reports the session id through the selectSession callback. The three buttons call
 * the handed-in delegates with the shown session's id and write the returned message, or the
 * exception's message, into the status line. The current session id ties the shown details to the
 * buttons; until ApplySession has run, a button click does nothing.
 */
using System.Globalization;
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// The call protocol window: the tracked calls on the left, the chosen call with its texts on the
/// right, and the three actions CallProtocolWindowService hands in (ACT! follow-up, transcript as
/// ACT! history, follow-up from the transcript). It shows only what the service applies to it.
/// </summary>
public sealed class CallProtocolForm : Form
{
    /// <summary>
    /// Called with the clicked row's session id; the right side changes only when the owner then
    /// calls ApplySession.
    /// </summary>
    private readonly Action<string> _selectSession;
    private readonly ListView _sessionList = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = false,
        HideSelection = false,
    };
    private readonly Label _header = new() { Dock = DockStyle.Top, Height = 96, Padding = new Padding(6) };
    private readonly TextBox _summary = CreateTextBox();
    private readonly TextBox _transcript = CreateTextBox();
    private readonly TextBox _followUpSubject = new() { Dock = DockStyle.Top, PlaceholderText = "Betreff der Wiedervorlage (leer: aus dem Anruf)" };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 40, AutoEllipsis = true, Padding = new Padding(6) };
    /// <summary>
    /// Id of the session shown on the right, set by ApplySession; while it is empty every button
    /// click returns at once.
    /// </summary>
    private string _sessionId = string.Empty;
    /// <summary>
    /// True while ApplySessionList rebuilds the rows, so the selection set by the rebuild is not
    /// reported back through _selectSession as if the user had clicked.
    /// </summary>
    private bool _applyingList;

    public CallProtocolForm(
        Func<CallProtocolFollowUpRequest, Task<ConnectorActionResult>> createFollowUp,
        Func<CallProtocolQuickActionRequest, Task<ConnectorActionResult>> createTranscriptHistory,
        Func<CallProtocolQuickActionRequest, Task<ConnectorActionResult>> createTranscriptFollowUp,
        Action<string> selectSession)
    {
        _selectSession = selectSession;
        Text = "LormeVio Anrufprotokoll";
        Size = new Size(980, 620);
        StartPosition = FormStartPosition.Manual;

        _sessionList.Columns.Add("Beginn", 110);
        _sessionList.Columns.Add("Anrufer", 170);
        _sessionList.Columns.Add("Rufnummer", 120);
        _sessionList.Columns.Add("Dauer", 60);
        // The event fires on deselect as well as on select; only a single selected row is passed
        // on, and its Tag holds the session id set in ApplySessionList.
        _sessionList.SelectedIndexChanged += (_, _) =>
        {
            if (!_applyingList && _sessionList.SelectedItems.Count == 1)
            {
                _selectSession((string)_sessionList.SelectedItems[0].Tag!);
            }
        };

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        // A blank subject is sent as null so the receiver builds the subject from the call;
        // otherwise the text is trimmed.
        buttons.Controls.Add(CreateButton("Wiedervorlage anlegen", () =>
            createFollowUp(new CallProtocolFollowUpRequest(_sessionId, string.IsNullOrWhiteSpace(_followUpSubject.Text) ? null : _followUpSubject.Text.Trim()))));
        buttons.Controls.Add(CreateButton("Transkript in ACT!-Historie", () =>
            createTranscriptHistory(new CallProtocolQuickActionRequest(_sessionId, "transcript-history"))));
        buttons.Controls.Add(CreateButton("Wiedervorlage aus Transkript", () =>
            createTranscriptFollowUp(new CallProtocolQuickActionRequest(_sessionId, "transcript-follow-up"))));

        var texts = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        texts.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        texts.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        texts.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        texts.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        texts.Controls.Add(new Label { Text = "Zusammenfassung", AutoSize = true });
        texts.Controls.Add(_summary);
        texts.Controls.Add(new Label { Text = "Gesprächsprotokoll / Transkript", AutoSize = true });
        texts.Controls.Add(_transcript);

        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 420 };
        split.Panel1.Controls.Add(_sessionList);
        // Docked controls fill from the last added: header on top, then subject, buttons and status
        // at the bottom, the texts in between.
        split.Panel2.Controls.AddRange([texts, _followUpSubject, buttons, _status, _header]);
        Controls.Add(split);
    }

    public void ApplySessionList(CallProtocolSessionSnapshot[] sessions, string activeSessionId)
    {
        _applyingList = true;
        // BeginUpdate and EndUpdate stop the list from redrawing once for every added row.
        _sessionList.BeginUpdate();
        _sessionList.Items.Clear();
        foreach (var session in sessions)
        {
            // The start column falls back to the request time for calls not yet started, and the
            // row whose id equals activeSessionId, ignoring case, comes preselected.
            _sessionList.Items.Add(new ListViewItem(
            [
                FormatTime(session.StartedAt ?? session.RequestedAt),
                session.DisplayName,
                session.PhoneNumber ?? string.Empty,
                FormatDuration(session.DurationSeconds),
            ])
            {
                Tag = session.SessionId,
                Selected = string.Equals(session.SessionId, activeSessionId, StringComparison.OrdinalIgnoreCase),
            });
        }

        _sessionList.EndUpdate();
        _applyingList = false;
    }

    /// <summary>
    /// The icon is passed in on each call and replaces the window icon; setting _sessionId here is
    /// what arms the buttons for this session.
    /// </summary>
    public void ApplySession(CallProtocolSessionSnapshot session, Icon icon)
    {
        _sessionId = session.SessionId;
        Icon = icon;
        var lines = new List<string?>
        {
            session.DisplayName,
            $"{session.PhoneNumber} · {session.Direction} · {FormatTime(session.StartedAt ?? session.RequestedAt)} · {FormatDuration(session.DurationSeconds)}"
                + (session.HasAudioFile ? " · Aufzeichnung" : string.Empty),
            session.TranscriptionMessage,
            session.PortalEventStatus,
            session.ActHistoryStatus,
        };
        // Blank lines are dropped, so a session without transcription or status messages shows
        // only its name and the call line.
        _header.Text = string.Join(Environment.NewLine, lines.Where(line => !string.IsNullOrWhiteSpace(line)));
        _summary.Text = session.SummaryText ?? string.Empty;
        // The protocol text wins over the raw transcript whenever it has any non-blank text.
        _transcript.Text = string.IsNullOrWhiteSpace(session.ProtocolText) ? session.TranscriptText ?? string.Empty : session.ProtocolText;
    }

    /// <summary>
    /// The button is disabled while its delegate runs, so it cannot be started twice at once, and
    /// the finally block enables it again even when the delegate throws.
    /// </summary>
    private Button CreateButton(string text, Func<Task<ConnectorActionResult>> action)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += async (_, _) =>
        {
            if (_sessionId.Length == 0)
            {
                return;
            }

            button.Enabled = false;
            // The status first names the running action; the result's message, or the failure
            // text, then replaces it.
            _status.Text = text + " ...";
            try
            {
                _status.Text = (await action()).Message;
            }
            catch (Exception exception)
            {
                _status.Text = text + " fehlgeschlagen: " + exception.Message;
            }
            finally
            {
                button.Enabled = true;
            }
        };
        return button;
    }

    private static TextBox CreateTextBox() => new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
    };

    /// <summary>
    /// A fixed pattern with invariant culture, so the output does not depend on the user's culture;
    /// the year is left out.
    /// </summary>
    private static string FormatTime(DateTimeOffset time) =>
        time.ToLocalTime().ToString("dd.MM. HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Minutes and seconds, with the seconds padded to two digits: 175 gives 2:55. Minutes are not
    /// capped, so 3725 gives 62:05.
    /// </summary>
    private static string FormatDuration(int seconds) => $"{seconds / 60}:{seconds % 60:00}";
}
