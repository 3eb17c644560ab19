// The call page CallWindow (src/Views/CallWindow.xaml.cs) runs in WebView2: a LiveKit room over
// livekit-client. Messages travel through window.chrome.webview as JSON objects.
// host -> page: join{wsUrl, token, callType, iceServers, e2eeKey?}, mic{on}, cam{on}, share{on},
//               listDevices, setDevice{kind, id}, leave
// page -> host: ready, connected, camFailed, shareState{on, message?}, devices{devices}, deviceSet,
//               peerLeft, disconnected, error{message}
(() => {
  const webview = window.chrome.webview;
  const post = (msg) => webview.postMessage(msg);
  const remoteBox = document.getElementById('remote');
  const localBox = document.getElementById('local');
  let room = null;
  let joined = false;
  let leaving = false;
  // Mic and camera as the host last asked; a switch made before the room is joined applies on join.
  let micOn = true;
  let camOn = null;

  async function join(m) {
    const LK = window.LivekitClient;
    const options = {};
    let keyProvider = null;
    if (m.e2eeKey) {
      keyProvider = new LK.ExternalE2EEKeyProvider();
      options.encryption = { keyProvider, worker: new Worker('livekit-client.e2ee.worker.js') };
    }
    room = new LK.Room(options);
    room.on(LK.RoomEvent.TrackSubscribed, (track) => remoteBox.appendChild(track.attach()));
    room.on(LK.RoomEvent.TrackUnsubscribed, (track) => track.detach().forEach((el) => el.remove()));
    room.on(LK.RoomEvent.LocalTrackPublished, (pub) => {
      if (pub.source === LK.Track.Source.Camera) localBox.appendChild(pub.track.attach());
    });
    room.on(LK.RoomEvent.LocalTrackUnpublished, (pub) => pub.track?.detach().forEach((el) => el.remove()));
    // The call is over for this side once nobody else is left in the room.
    room.on(LK.RoomEvent.ParticipantDisconnected, () => {
      if (room.remoteParticipants.size === 0) post({ type: 'peerLeft' });
    });
    room.on(LK.RoomEvent.Disconnected, () => {
      if (joined && !leaving) post({ type: 'disconnected' });
    });
    if (keyProvider) {
      // Both sides derive the same key string (E2E.CallKeyAsync), so it is used as given.
      await keyProvider.setKey(m.e2eeKey);
      await room.setE2EEEnabled(true);
    }
    const connectOptions = {};
    if (Array.isArray(m.iceServers) && m.iceServers.length > 0) connectOptions.rtcConfig = { iceServers: m.iceServers };
    await room.connect(m.wsUrl, m.token, connectOptions);
    joined = true;
    post({ type: 'connected' });
    await room.localParticipant.setMicrophoneEnabled(micOn).catch((e) => console.warn('mic', e));
    if (camOn ?? m.callType === 'video') await setCam(true);
  }

  async function setCam(on) {
    try { await room.localParticipant.setCameraEnabled(on); }
    catch (e) { console.warn('cam', e); post({ type: 'camFailed' }); }
  }

  // The host keeps its share button disabled until this answer, so every request gets one.
  async function setShare(on) {
    try {
      if (!joined) throw new Error('not connected');
      await room.localParticipant.setScreenShareEnabled(on);
      post({ type: 'shareState', on: room.localParticipant.isScreenShareEnabled });
    } catch (e) {
      post({ type: 'shareState', on: joined && room.localParticipant.isScreenShareEnabled, message: String(e?.message ?? e) });
    }
  }

  async function listDevices() {
    const all = await window.LivekitClient.Room.getLocalDevices();
    post({
      type: 'devices',
      devices: all.filter((d) => d.kind === 'audioinput' || d.kind === 'audiooutput')
        .map((d) => ({ kind: d.kind, id: d.deviceId, label: d.label })),
    });
  }

  async function handle(m) {
    if (m.type === 'join') {
      try { await join(m); }
      catch (e) { post({ type: 'error', message: String(e?.message ?? e) }); }
      return;
    }
    if (m.type === 'leave') {
      leaving = true;
      await room?.disconnect();
      return;
    }
    if (m.type === 'mic') micOn = !!m.on;
    if (m.type === 'cam') camOn = !!m.on;
    if (m.type === 'share') return setShare(!!m.on);
    if (m.type === 'listDevices') return listDevices();
    // The remaining controls act on a joined room only.
    if (!joined) return;
    switch (m.type) {
      case 'mic': await room.localParticipant.setMicrophoneEnabled(micOn); break;
      case 'cam': await setCam(camOn); break;
      case 'setDevice':
        if (await room.switchActiveDevice(m.kind, m.id)) post({ type: 'deviceSet' });
        break;
    }
  }

  webview.addEventListener('message', (e) => {
    if (e.data && typeof e.data === 'object') handle(e.data).catch((err) => console.warn(e.data.type, err));
  });
  post({ type: 'ready' });
})();
