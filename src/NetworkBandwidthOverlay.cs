/*
 * Hooks Mirror's NetworkDiagnostics events to tally bytes and message counts into per-tick
 * counters, and every 0.1 s turns them into samples for on-screen graphs and a per-message table.
 * Sampling lives in Tick, which OnGUI calls before checking showOverlay, so the history keeps
 * filling while the overlay is hidden. Each tick pushes the counters into histories of 300 samples
 * at the default 30 s, resets them, sums the last ten samples into per-second figures and rebuilds
 * the sorted rows of the 10 s message window. OnGUI then draws send/receive and Cmd/Rpc graphs
 * side by side with the message table below.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Mirror 전송 계층(transport)에서 실제로 송수신되는 바이트를 측정하는 디버그 오버레이.
/// Mirror 의 NetworkDiagnostics 이벤트를 구독하여 빌드 환경/Editor 모두에서 동일하게 동작한다.
/// </summary>
public class NetworkBandwidthOverlay : MonoBehaviour
{
    // ── 인스펙터 노출 설정 ──────────────────────────────────────
    [Header("Graph Settings")]
    [SerializeField] private float graphDurationSeconds = 30f;
    /// <summary>
    /// Width and height of one graph; each panel stacks two graphs, and the message table spans
    /// both columns plus graphGap.
    /// </summary>
    [SerializeField] private Vector2 graphSize = new Vector2(380, 130);
    [SerializeField] private float graphGap = 20f;
    [SerializeField] private Vector2 graphPosition = new Vector2(10, 10);

    // ── 토글 상태 (인스펙터에서 초기값 조정 가능) ──
    [SerializeField] private bool showOverlay = true; // 오버레이 표시/숨김 (F3)

    [SerializeField] private KeyCode toggleKey = KeyCode.F3;

    /// <summary>그래프 샘플링 간격(초). 단일 Tick 사이클의 폭으로 사용.</summary>
    private const float TickInterval = 0.1f;

    /// <summary>초당 샘플 수 (TickInterval 의 역수). 누적·평균 계산의 정규화 기준.</summary>
    private const int SamplesPerSecond = 10;

    // ── 고정 윈도우 설정 ─────────────────────────────────────────
    private const int MessageWindowSeconds = 10;
    private const int MessageWindowSamples = MessageWindowSeconds * SamplesPerSecond; // 100

    // 그래프 버퍼 크기 = 사용자가 지정한 초 / TickInterval
    private int MaxSamples => Mathf.RoundToInt(graphDurationSeconds / TickInterval);

    // ── 전송 계층 누적 카운터 ─────────────────────────────────────
    private long _sendBytesTick;
    private long _recvBytesTick;
    private int _cmdCountTick;
    private long _cmdBytesTick;
    private int _rpcCountTick;
    private long _rpcBytesTick;

    // ── 전송 계층 그래프 데이터 ───────────────────────────────────
    private readonly List<float> _sendHistory = new List<float>();
    private readonly List<float> _recvHistory = new List<float>();
    private readonly List<float> _cmdBytesHistory = new List<float>();
    private readonly List<float> _rpcBytesHistory = new List<float>();
    private readonly List<float> _cmdCountHistory = new List<float>();
    private readonly List<float> _rpcCountHistory = new List<float>();

    // ── 메시지 타입별 그래프 데이터 ────────────────────────────────
    private readonly Dictionary<string, List<MessageSnapshot>> _msgTypeHistory =
        new Dictionary<string, List<MessageSnapshot>>();

    /// <summary>
    /// Per-type totals for the tick in progress; Tick moves them into _msgTypeHistory and then
    /// clears the map.
    /// </summary>
    private readonly Dictionary<string, MessageSnapshot> _msgTypeTick =
        new Dictionary<string, MessageSnapshot>();

    /// <summary>
    /// Unscaled time, so the sampling interval ignores Time.timeScale changes such as pauses or
    /// slow motion.
    /// </summary>
    private float _lastTickTime;

    // ── 현재 순간값 ───────────────────────────────────────────────
    private float _currentSendBps;
    private float _currentRecvBps;
    private float _currentCmdBps;
    private float _currentRpcBps;
    private float _currentCmdCount;
    private float _currentRpcCount;

    // UI 텍스처
    private Texture2D _pixel;

    // 정렬된 행 목록 (Tick 에서 재구성, OnGUI 에서 읽기)
    private readonly List<MessageTypeRow> _sortedRows = new List<MessageTypeRow>();

    private GUIStyle _labelStyle;
    private GUIStyle _listHeaderStyle;
    private GUIStyle _listRowStyle;
    private GUIStyle _statStyle;
    private GUIStyle _toggleStyle;
    /// <summary>
    /// Styles are built once and lazily from OnGUI, because GUI.skin can only be read inside OnGUI.
    /// </summary>
    private bool _stylesInitialized;
    /// <summary>
    /// Guards against adding the handlers twice and against removing handlers that were never
    /// added.
    /// </summary>
    private bool _subscribed;

    private void Awake()
    {
        // The first tick interval starts when the component is created.
        _lastTickTime = Time.unscaledTime;
        // A 1x1 white texture tinted through GUI.color serves every filled rectangle and line;
        // OnDestroy destroys it.
        _pixel = new Texture2D(1, 1);
        _pixel.SetPixel(0, 0, Color.white);
        _pixel.Apply();
    }

    private void Subscribe()
    {
        if (_subscribed)
            return;
        _subscribed = true;
        NetworkDiagnostics.OutMessageEvent += OnDiagnosticOut;
        NetworkDiagnostics.InMessageEvent += OnDiagnosticIn;
    }

    private void Unsubscribe()
    {
        if (!_subscribed)
            return;
        _subscribed = false;
        NetworkDiagnostics.OutMessageEvent -= OnDiagnosticOut;
        NetworkDiagnostics.InMessageEvent -= OnDiagnosticIn;
    }

    private void Update()
    {
        if (Input.GetKeyDown(toggleKey))
            showOverlay = !showOverlay;
    }

    private void LateUpdate()
    {
        // 첫 메시지를 놓치지 않도록 구독될 때까지 매 프레임 재시도한다.
        // 구독 이후에는 비교 한 번으로 끝난다.
        if (!_subscribed)
            Subscribe();
    }

    /// <summary>
    /// Because the handlers are removed here, re-enabling the component subscribes again on its
    /// next LateUpdate.
    /// </summary>
    private void OnDisable()
    {
        Unsubscribe();
    }

    private void OnDestroy()
    {
        Unsubscribe();
        if (_pixel != null)
            Destroy(_pixel);
    }

    // ── 전송 계층 진단 핸들러 ─────────────────────────────────────

    private void OnDiagnosticOut(NetworkDiagnostics.MessageInfo info)
    {
        // Outgoing events report bytes per message and a count, so the total is their product; a
        // 40-byte message with count 3 adds 120 bytes and 3 messages.
        int totalBytes = info.bytes * info.count;
        _sendBytesTick += totalBytes;

        // Cmd and Rpc traffic is tallied both in the overall send total and in its own counters,
        // and each call is listed under its resolved method name.
        if (info.message is CommandMessage cmdMsg)
        {
            _cmdCountTick += info.count;
            _cmdBytesTick += totalBytes;
            TrackMessageType(ResolveRemoteCallName("Cmd", cmdMsg.functionHash), totalBytes, info.count);
        }
        else if (info.message is RpcMessage rpcMsg)
        {
            _rpcCountTick += info.count;
            _rpcBytesTick += totalBytes;
            TrackMessageType(ResolveRemoteCallName("Rpc", rpcMsg.functionHash), totalBytes, info.count);
        }
        else
        {
            // Any other message is listed under its runtime type name.
            TrackMessageType(info.message.GetType().Name, totalBytes, info.count);
        }
    }

    private void OnDiagnosticIn(NetworkDiagnostics.MessageInfo info)
    {
        // Bytes are added as reported, without multiplying by info.count.
        _recvBytesTick += info.bytes;

        // 수신은 배치 해제 후 개별 메시지 단위로 들어오므로 건별 1 로 카운팅
        if (info.message is CommandMessage cmdMsg)
        {
            _cmdCountTick++;
            _cmdBytesTick += info.bytes;
            TrackMessageType(ResolveRemoteCallName("Cmd", cmdMsg.functionHash), info.bytes, 1);
        }
        else if (info.message is RpcMessage rpcMsg)
        {
            _rpcCountTick++;
            _rpcBytesTick += info.bytes;
            TrackMessageType(ResolveRemoteCallName("Rpc", rpcMsg.functionHash), info.bytes, 1);
        }
        else
        {
            TrackMessageType(info.message.GetType().Name, info.bytes, 1);
        }
    }

    /// <summary>문자열 할당을 줄이기 위해 functionHash → 캐시된 "Cmd/..."/"Rpc/..." 이름으로 변환한다.</summary>
    private readonly Dictionary<ushort, string> _hashNameCache = new Dictionary<ushort, string>();

    /// <summary>
    /// Checks the cache first; on a miss it asks Mirror's RemoteProcedureCalls for the method name
    /// and, if that throws, falls back to a four-digit hex label. Either result is cached, so each
    /// hash is resolved at most once.
    /// </summary>
    private string ResolveRemoteCallName(string prefix, ushort functionHash)
    {
        if (_hashNameCache.TryGetValue(functionHash, out string cached))
            return cached;
        string name;
        try
        {
            name = prefix + "/" + Mirror.RemoteCalls.RemoteProcedureCalls.GetMethodNameFromHash(functionHash);
        }
        catch
        {
            name = $"{prefix}/Unknown(0x{functionHash:X4})";
        }
        _hashNameCache[functionHash] = name;
        return name;
    }

    // ── 메시지 타입별 추적 ───────────────────────────────────────

    private void TrackMessageType(string typeName, long bytes, int count)
    {
        // MessageSnapshot is a struct, so the updated copy must be written back to the dictionary;
        // a type seen for the first time starts from zeroed fields.
        if (!_msgTypeTick.TryGetValue(typeName, out MessageSnapshot snapshot))
            snapshot = new MessageSnapshot();
        snapshot.Bytes += bytes;
        snapshot.Count += count;
        _msgTypeTick[typeName] = snapshot;
    }

    // ── 매칭 틱 갱신 (0.1초 주기) ──────────────────────────────────

    private void Tick()
    {
        // Runs at most once per 0.1 s even though OnGUI can be called several times a frame; a
        // sample holds everything since the last tick, so after a long frame one sample covers
        // more than 0.1 s.
        float now = Time.unscaledTime;
        if (now - _lastTickTime < TickInterval)
            return;

        // Read once so all six histories are trimmed to the same length within this tick.
        int maxSamples = MaxSamples;

        // 전송 계층 기록
        PushAndTrim(_sendHistory, _sendBytesTick, maxSamples);
        PushAndTrim(_recvHistory, _recvBytesTick, maxSamples);
        PushAndTrim(_cmdBytesHistory, _cmdBytesTick, maxSamples);
        PushAndTrim(_rpcBytesHistory, _rpcBytesTick, maxSamples);
        PushAndTrim(_cmdCountHistory, _cmdCountTick, maxSamples);
        PushAndTrim(_rpcCountHistory, _rpcCountTick, maxSamples);


        // 메시지 타입별 기록 — 이번 틱에 등장하지 않은 타입에 0 패딩
        foreach (var key in _msgTypeHistory.Keys)
        {
            // Types silent this tick get a zero entry, so every known type's history advances one
            // slot per tick and the 10 s window stays aligned in time; only list contents change,
            // never the dictionary being iterated.
            if (!_msgTypeTick.ContainsKey(key))
            {
                _msgTypeHistory[key].Add(default(MessageSnapshot));
                while (_msgTypeHistory[key].Count > MessageWindowSamples)
                    _msgTypeHistory[key].RemoveAt(0);
            }
        }

        // A type seen for the first time gets a new list that starts at this tick, and every list
        // is capped at MessageWindowSamples (100).
        foreach (var kvp in _msgTypeTick)
        {
            if (!_msgTypeHistory.TryGetValue(kvp.Key, out List<MessageSnapshot> typeList))
            {
                typeList = new List<MessageSnapshot>();
                _msgTypeHistory[kvp.Key] = typeList;
            }

            typeList.Add(kvp.Value);
            while (typeList.Count > MessageWindowSamples)
                typeList.RemoveAt(0);
        }

        _msgTypeTick.Clear();

        // 틱 카운터 리셋
        _sendBytesTick = 0;
        _recvBytesTick = 0;
        _cmdBytesTick = 0;
        _rpcBytesTick = 0;
        _cmdCountTick = 0;
        _rpcCountTick = 0;

        _lastTickTime = now;

        // 현재 순간값 = SamplesPerSecond (10) 틱 합 = 초당 확정치
        _currentSendBps = SumLastN(_sendHistory, SamplesPerSecond);
        _currentRecvBps = SumLastN(_recvHistory, SamplesPerSecond);
        _currentCmdBps = SumLastN(_cmdBytesHistory, SamplesPerSecond);
        _currentRpcBps = SumLastN(_rpcBytesHistory, SamplesPerSecond);
        _currentCmdCount = SumLastN(_cmdCountHistory, SamplesPerSecond);
        _currentRpcCount = SumLastN(_rpcCountHistory, SamplesPerSecond);

        // 메시지 타입별 정렬 목록 재구성
        RebuildSortedRows();
    }

    // ── 정렬된 행 목록 재구성 ──────────────────────────────────────

    /// <summary>
    /// 10초 윈도우로 정규화한 메시지 타입별 데이터를 바이트 내림차순으로 재구성한다.
    /// Tick 에서 호출되며, OnGUI 는 이 목록만 읽어 렌더링한다.
    /// </summary>
    private void RebuildSortedRows()
    {
        _sortedRows.Clear();

        foreach (var kvp in _msgTypeHistory)
        {
            long bytes10s = 0;
            int count10s = 0;
            var history = kvp.Value;

            for (int j = 0; j < history.Count; j++)
            {
                bytes10s += history[j].Bytes;
                count10s += history[j].Count;
            }

            // Types silent for the whole window are left out of the rows but keep their history
            // entry.
            if (bytes10s == 0 && count10s == 0)
                continue;

            _sortedRows.Add(new MessageTypeRow
            {
                Name = kvp.Key,
                Bytes10s = bytes10s,
                Count10s = count10s,
            });
        }

        // 바이트 내림차순 정렬
        _sortedRows.Sort((a, b) => b.Bytes10s.CompareTo(a.Bytes10s));
    }

    // ── 버퍼 유틸리티 ─────────────────────────────────────────────

    private static void PushAndTrim(List<float> list, float value, int max)
    {
        // A while loop rather than one removal, so a list longer than max after
        // graphDurationSeconds is lowered shrinks in a single call. Example: 300 samples and max
        // 200 drop the 101 oldest after the push.
        list.Add(value);
        while (list.Count > max)
            list.RemoveAt(0);
    }

    private static float SumLastN(List<float> list, int n)
    {
        float sum = 0f;
        // Starts at index 0 when the list holds fewer than n samples, so the first figures cover
        // less than a full second.
        int start = Mathf.Max(0, list.Count - n);
        for (int i = start; i < list.Count; i++)
            sum += list[i];
        return sum;
    }

    // ── OnGUI ────────────────────────────────────────────────────

    private void OnGUI()
    {
        Tick();

        if (!showOverlay)
            return;

        InitStyles();

        float x = graphPosition.x;
        float top = graphPosition.y;
        float w = graphSize.x;
        float h = graphSize.y;
        float headerH = 26f;
        // Header plus two graphs plus 10 px, which covers the 5 px gap between the graphs; with
        // the default 130 px graphs this is 296 px.
        float panelH = headerH + h * 2 + 10f;

        // 모드 표시
        string mode = NetworkServer.active && NetworkClient.active ? "Host" :
                      NetworkServer.active ? "Server" :
                      NetworkClient.active ? "Client" : "Idle";

        // ═══ [좌측 열] 전송 계층 ═══

        DrawPanelBg(x, top, w, panelH);
        GUI.Label(new Rect(x + 6, top + 3, w, headerH), $"Transport Bandwidth ({mode})", _labelStyle);

        DrawGraph(_sendHistory, new Rect(x, top + headerH, w, h),
            new Color(1f, 0.4f, 0.2f, 0.9f), "SEND", _currentSendBps, true);
        DrawGraph(_recvHistory, new Rect(x, top + headerH + h + 5, w, h),
            new Color(0.2f, 0.8f, 1f, 0.9f), "RECV", _currentRecvBps, true);

        // ═══ [우측 열] Cmd / Rpc ═══

        float col2X = x + w + graphGap;
        // The second column starts one graph width plus graphGap to the right; with the defaults
        // that is 10 + 380 + 20 = 410.
        DrawPanelBg(col2X, top, w, panelH);
        GUI.Label(new Rect(col2X + 6, top + 3, w, headerH), "Cmd / Rpc Messages", _labelStyle);

        DrawGraph(_cmdBytesHistory, new Rect(col2X, top + headerH, w, h),
            new Color(1f, 0.85f, 0.2f, 0.9f), "CMD", _currentCmdBps, true, _currentCmdCount);
        DrawGraph(_rpcBytesHistory, new Rect(col2X, top + headerH + h + 5, w, h),
            new Color(0.5f, 1f, 0.4f, 0.9f), "RPC", _currentRpcBps, true, _currentRpcCount);

        // ═══ [하단] 메시지 타입별 상세 ═══

        float listY = top + panelH + 8;
        float listW = w * 2 + graphGap;
        // DrawMessageList returns its height, so the toggle hint sits just below the table, or
        // right under the graphs when the table is empty.
        float listH = DrawMessageList(x, listY, listW);

        // 토글 안내
        float toggleY = listY + listH + 4;
        GUI.Label(new Rect(x + 6, toggleY, 200, 22), "[F3 toggle]", _toggleStyle);
    }

    // ── 메시지 타입 리스트 ────────────────────────────────────────

    /// <summary>
    /// 정렬된 행 목록을 순회하며 메시지 타입 상세 리스트를 렌더링한다.
    /// </summary>
    private float DrawMessageList(float x, float y, float w)
    {
        if (_sortedRows.Count == 0)
            return 0f;

        float headerH = 22f;
        float sectionH = 26f;
        int maxVisible = 15; // 한 패널에 보여줄 최대 행

        int visibleCount = Mathf.Min(_sortedRows.Count, maxVisible);
        bool hasMore = _sortedRows.Count > maxVisible;
        // Two extra rows hold the column header and the total, plus one for the "more" line when
        // needed. Example: 3 rows give 26 + 22 * 5 + 4 = 140.
        float panelH = sectionH + headerH * (visibleCount + 2) + (hasMore ? headerH : 0f) + 4f;

        // 배경
        DrawPanelBg(x, y, w, panelH);

        // 섹션 헤더
        GUI.Label(new Rect(x + 6, y + 3, w, sectionH),
            $"Message Types (last {MessageWindowSeconds}s, sorted by bytes)", _labelStyle);

        float rowY = y + sectionH;

        // 컬럼 헤더
        float colTypeW = w * 0.45f;
        float colBytesW = w * 0.22f;
        float colCountW = w * 0.18f;
        float colAvgW = w * 0.15f;

        // Each column starts where the previous widths end, and the four fractions 0.45, 0.22,
        // 0.18 and 0.15 add up to the full width.
        GUI.Label(new Rect(x + 6, rowY, colTypeW, headerH), "Type", _listHeaderStyle);
        GUI.Label(new Rect(x + colTypeW, rowY, colBytesW, headerH), "Bytes/10s", _listHeaderStyle);
        GUI.Label(new Rect(x + colTypeW + colBytesW, rowY, colCountW, headerH), "Count", _listHeaderStyle);
        GUI.Label(new Rect(x + colTypeW + colBytesW + colCountW, rowY, colAvgW, headerH), "Avg Size", _listHeaderStyle);

        // 구분선
        GUI.color = new Color(1f, 1f, 1f, 0.3f);
        GUI.DrawTexture(new Rect(x + 6, rowY + headerH - 1, w - 12, 1), _pixel);
        GUI.color = Color.white;

        // 행
        for (int i = 0; i < visibleCount; i++)
        {
            MessageTypeRow row = _sortedRows[i];
            float rowTop = rowY + headerH + i * headerH;

            // Even rows get a faint band so neighbouring rows are easier to tell apart.
            if (i % 2 == 0)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.04f);
                GUI.DrawTexture(new Rect(x, rowTop, w, headerH), _pixel);
                GUI.color = Color.white;
            }

            // Rows are sorted by bytes, so the first row is the largest and each bar is a 0 to 1
            // share of it; the check avoids dividing by zero when even the first row has no bytes.
            if (_sortedRows[0].Bytes10s > 0)
            {
                float barW = (float)row.Bytes10s / _sortedRows[0].Bytes10s;
                GUI.color = new Color(1f, 0.6f, 0.2f, 0.12f);
                GUI.DrawTexture(new Rect(x, rowTop, w * barW, headerH), _pixel);
                GUI.color = Color.white;
            }

            // Average message size over the window; zero when no messages were counted.
            float avgSize = row.Count10s > 0 ? (float)row.Bytes10s / row.Count10s : 0f;

            GUI.Label(new Rect(x + 6, rowTop, colTypeW, headerH), row.Name, _listRowStyle);
            GUI.Label(new Rect(x + colTypeW, rowTop, colBytesW, headerH), FormatBytes(row.Bytes10s), _listRowStyle);
            GUI.Label(new Rect(x + colTypeW + colBytesW, rowTop, colCountW, headerH), $"{row.Count10s}", _listRowStyle);
            GUI.Label(new Rect(x + colTypeW + colBytesW + colCountW, rowTop, colAvgW, headerH),
                FormatBytes(avgSize), _listRowStyle);
        }

        // 더 있음 표시
        if (hasMore)
        {
            float moreY = rowY + headerH + visibleCount * headerH;
            GUI.Label(new Rect(x + 6, moreY, w, headerH),
                $"  ... +{_sortedRows.Count - maxVisible} more", _listRowStyle);
        }

        // 합계 행
        long totalBytes = 0;
        int totalCount = 0;
        // The total covers every row, including ones beyond the visible fifteen.
        for (int i = 0; i < _sortedRows.Count; i++)
        {
            totalBytes += _sortedRows[i].Bytes10s;
            totalCount += _sortedRows[i].Count10s;
        }

        float totalY = rowY + headerH + visibleCount * headerH + (hasMore ? headerH : 0f);
        GUI.color = new Color(1f, 1f, 1f, 0.3f);
        GUI.DrawTexture(new Rect(x + 6, totalY, w - 12, 1), _pixel);
        GUI.color = Color.white;

        totalY += 2;
        GUI.Label(new Rect(x + 6, totalY, colTypeW, headerH), "TOTAL", _listHeaderStyle);
        GUI.Label(new Rect(x + colTypeW, totalY, colBytesW, headerH),
            FormatBytes(totalBytes), _listHeaderStyle);
        GUI.Label(new Rect(x + colTypeW + colBytesW, totalY, colCountW, headerH),
            $"{totalCount}", _listHeaderStyle);

        float avgTotal = totalCount > 0 ? (float)totalBytes / totalCount : 0f;
        GUI.Label(new Rect(x + colTypeW + colBytesW + colCountW, totalY, colAvgW, headerH),
            FormatBytes(avgTotal), _listHeaderStyle);

        // 리스트 전체 높이를 반환하여 호출자가 다음 요소 위치를 알 수 있게 한다
        return panelH;
    }

    /// <summary>
    /// Draws a 90% opaque black rectangle and resets GUI.color so later draws are not tinted.
    /// </summary>
    private void DrawPanelBg(float x, float y, float w, float h)
    {
        GUI.color = new Color(0, 0, 0, 0.9f);
        GUI.DrawTexture(new Rect(x, y, w, h), _pixel);
        GUI.color = Color.white;
    }

    private void InitStyles()
    {
        if (_stylesInitialized) return;
        _stylesInitialized = true;

        _labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, normal = { textColor = Color.white } };
        _listHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.8f, 0.8f, 0.8f) } };
        _listRowStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        _statStyle = new GUIStyle(GUI.skin.label) { fontSize = 10, fontStyle = FontStyle.Bold, normal = { textColor = Color.white } };
        _toggleStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, normal = { textColor = new Color(1f, 1f, 1f, 0.5f) } };
    }

    // ── 그래프 공통 렌더링 ────────────────────────────────────────

    private void DrawGraph(List<float> history, Rect area, Color color,
        string label, float currentPerSec, bool isBytes, float msgCount = -1f)
    {
        // Draws one history as bars with max, average and minimum lines, under a header showing
        // the current per-second value and, when msgCount is not negative, the message rate.
        int maxSamples = MaxSamples;
        float headerH = 22f;
        float bodyTop = area.y + headerH;
        float bodyH = area.height - headerH;

        GUI.color = new Color(0.08f, 0.08f, 0.08f, 0.6f);
        GUI.DrawTexture(area, _pixel);
        GUI.color = Color.white;

        // Before the first tick there is no data, so only a waiting label is drawn.
        if (history.Count == 0)
        {
            GUI.Label(new Rect(area.x + 6, area.y + 3, area.width, headerH),
                $"{label}: waiting...", _labelStyle);
            return;
        }

        float max = float.MinValue, min = float.MaxValue, sum = 0f;
        for (int i = 0; i < history.Count; i++)
        {
            float v = history[i];
            if (v > max) max = v;
            if (v < min) min = v;
            sum += v;
        }
        float avg = sum / history.Count;

        // Byte graphs never scale below 128 and count graphs below 1, and 10% headroom keeps the
        // tallest bar under the top. Example: a max of 1000 gives a scale of 1100, so a 550 sample
        // fills half the body.
        float scaleMax = isBytes ? 128f : 1f;
        if (max > scaleMax) scaleMax = max;
        scaleMax *= 1.1f;

        // 25/50/75% grid lines
        GUI.color = new Color(1, 1, 1, 0.08f);
        for (int i = 1; i <= 3; i++)
        {
            float yy = bodyTop + bodyH * (1f - i / 4f);
            GUI.DrawTexture(new Rect(area.x, yy, area.width, 1), _pixel);
        }
        GUI.color = Color.white;

        // Bars sized for partial fill (new samples grow from left until buffer is full)
        float barW = area.width / maxSamples;
        for (int i = 0; i < history.Count; i++)
        {
            float barH = (history[i] / scaleMax) * bodyH;
            // Slots are sized for the full buffer and the history is right-aligned, so the newest
            // sample always sits in the last slot and older ones shift left. Example: 300 slots
            // and 50 samples put the first sample in slot 250.
            float barX = area.x + (maxSamples - history.Count + i) * barW;
            float barY = bodyTop + bodyH - barH;

            GUI.color = color;
            // Leaves a 0.5 px gap between bars but never draws one thinner than 0.5 px.
            GUI.DrawTexture(new Rect(barX, barY, Mathf.Max(barW - 0.5f, 0.5f), barH), _pixel);
        }
        GUI.color = Color.white;

        // 3 horizontal stat lines (max / avg / min)
        DrawStatLine(area.x, bodyTop, bodyH, area.width, scaleMax, max,
            new Color(1f, 0.3f, 0.3f, 0.7f), "max", isBytes);
        DrawStatLine(area.x, bodyTop, bodyH, area.width, scaleMax, avg,
            new Color(1f, 1f, 0.3f, 0.7f), "avg", isBytes);
        DrawStatLine(area.x, bodyTop, bodyH, area.width, scaleMax, min,
            new Color(0.3f, 1f, 0.3f, 0.7f), "min", isBytes);

        // The header shows the per-second sum computed in Tick, not a figure from the graph's own
        // samples.
        string cur = isBytes ? FormatBytes(currentPerSec) + "/s" : $"{currentPerSec:F0}";
        string extra = msgCount >= 0 ? $"  ({msgCount:F0} msgs/s)" : "";
        GUI.Label(new Rect(area.x + 6, area.y + 2, area.width, headerH), $"{label}: {cur}{extra}", _labelStyle);
    }

    private void DrawStatLine(float areaX, float bodyTop, float bodyH, float areaW,
        float scaleMax, float value, Color lineColor, string tag, bool isBytes)
    {
        // Maps a value onto the same scale as the bars: 0 lands on the bottom edge and scaleMax on
        // the top.
        float yRatio = value / scaleMax;
        float yy = bodyTop + bodyH * (1f - yRatio);

        GUI.color = lineColor;
        GUI.DrawTexture(new Rect(areaX, yy, areaW, 1), _pixel);

        // value + tag, clamp to graph area so they don't overlap the header row
        string txt = isBytes ? tag + ":" + FormatBytes(value) : $"{tag}:{value:F0}";
        float minLabelY = bodyTop;
        float maxLabelY = bodyTop + bodyH - 15;
        // The label sits 13 px above its line, clamped between the body top and 15 px above the
        // body bottom.
        float textY = Mathf.Clamp(yy - 13, minLabelY, maxLabelY);
        GUI.Label(new Rect(areaX + 6, textY, 130, 15), txt, _statStyle);

        GUI.color = Color.white;
    }

    /// <summary>
    /// Example: 1536 becomes "1.5 KB" and 3145728 becomes "3.00 MB"; values under 1024 print as
    /// whole bytes.
    /// </summary>
    private static string FormatBytes(float bytes)
    {
        if (bytes < 1024) return $"{bytes:F0} B";
        if (bytes < 1048576) return $"{bytes / 1024f:F1} KB";
        return $"{bytes / 1048576f:F2} MB";
    }

    /// <summary>
    /// Bytes and message count for one type in one tick; a default value stands for a tick with no
    /// traffic.
    /// </summary>
    private struct MessageSnapshot
    {
        public long Bytes;
        public int Count;
    }

    /// <summary>
    /// One line of the message table, summed over that type's whole window of history.
    /// </summary>
    private struct MessageTypeRow
    {
        public string Name;
        public long Bytes10s;
        public int Count10s;
    }
}
