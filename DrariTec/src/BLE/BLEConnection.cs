using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Base;
using Newtonsoft.Json.Linq;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using ReactiveUI;

namespace DrariTec.BLE;

/// <summary>
/// A meter reached over Bluetooth LE through its UART service: one query at a time goes out as
/// ASCII text ended by a carriage return, and the answer is gathered from the receive
/// characteristic up to a line feed or an ETX, as the desktop's BLE detector relays it. The
/// meter's advertisements keep PanelInfoJson current; IsOpen is set while a page uses the link.
/// </summary>
public class BLEConnection : ConnectionBase
{
    public static readonly Guid ServiceUUID = new Guid("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
    public static readonly Guid TransmitUUID = new Guid("6e400002-b5a3-f393-e0a9-e50e24dcca9e");
    public static readonly Guid ReceiveUUID = new Guid("6e400003-b5a3-f393-e0a9-e50e24dcca9e");

    private readonly SemaphoreSlim _channel = new(1, 1);
    private readonly List<byte> _received = new();
    private BLEAdvertisedDevice _device;
    private ICharacteristic _transmit;
    private ICharacteristic _receive;
    private TaskCompletionSource<byte[]> _answer;
    private JObject _panelInfoJson;
    private bool _isOpen;
    private MemoryStream _download;
    private int _downloadSize;

    public BLEConnection(BLEAdvertisedDevice device, int id)
        : base(CreateParams(device, id))
    {
        _device = device;
        Timeout = TimeSpan.FromSeconds(10);
        UpdateAdvertisement(device);
    }

    private static ConnectionParams CreateParams(BLEAdvertisedDevice device, int id)
    {
        var connParams = DefaultParams;
        connParams.connectionType = ConnectionType.BLE;
        // The model comes from the advertisement; the status the model starts from names it and the
        // serial, as the TCP monitor's cached status does.
        connParams.meterType = device.AdvertiseInfo.GetMeterType();
        connParams.deviceType = TaldeFen.GetDeviceTypeFromMeterType(connParams.meterType);
        connParams.serialNumber = device.AdvertiseInfo.SerialNumber;
        connParams.connectJsonObject = new JObject { ["sModel"] = StringAttributeExtensions.GetConnectionString(connParams.meterType), ["sSerialNumber"] = connParams.serialNumber };
        connParams.host = device.Id.ToString();
        connParams.id = id;
        return connParams;
    }

    public bool IsOpen
    {
        get => _isOpen;
        set => this.RaiseAndSetIfChanged(ref _isOpen, value);
    }

    public JObject PanelInfoJson
    {
        get => _panelInfoJson;
        private set => this.RaiseAndSetIfChanged(ref _panelInfoJson, value);
    }

    public void UpdateAdvertisement(BLEAdvertisedDevice device)
    {
        _device = device;
        if (device.AdvertiseInfo != null)
            PanelInfoJson = JObject.FromObject(device.AdvertiseInfo);
    }

    public override JsonResponse Connect() => AsyncHelper.RunSync(() => ConnectAsync());
    public override JsonResponse Connect(string query) => AsyncHelper.RunSync(() => ConnectAsync(query));
    public override JsonResponse Connect(string query, CancellationToken ct) => AsyncHelper.RunSync(() => ConnectAsync(query, ct));

    /// <summary>
    /// Opens the link; the answer holds the meter's advertised panel info.
    /// </summary>
    public override async Task<JsonResponse> ConnectAsync()
    {
        try
        {
            await Open(CancellationToken.None);
            return new JsonResponse { Success = true, Json = PanelInfoJson };
        }
        catch (Exception ex)
        {
            return new JsonResponse { Success = false, ErrorMsg = ex.Message };
        }
    }

    public override Task<JsonResponse> ConnectAsync(string query) => ConnectAsync(query, CancellationToken.None);

    public override async Task<JsonResponse> ConnectAsync(string query, CancellationToken ct)
    {
        var opened = await ConnectAsync();
        return opened.Success ? await GetJsonAsync(query, null, ct) : opened;
    }

    public async Task Disconnect()
    {
        await _channel.WaitAsync();
        try
        {
            if (_receive != null)
                _receive.ValueUpdated -= Receive_ValueUpdated;
            _transmit = _receive = null;
            IsConnected = false;
            await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(_device.Device);
        }
        finally
        {
            _channel.Release();
        }
    }

    /// <summary>
    /// Returns once no query is on the link.
    /// </summary>
    public async Task WaitForIdleChannel()
    {
        await _channel.WaitAsync();
        _channel.Release();
    }

    public override async Task<RawResponse> GetRawAsync(string query, byte[] body, CancellationToken ct)
    {
        await _channel.WaitAsync(ct);
        try
        {
            if (_transmit == null)
                await Open(ct);
            lock (_received)
            {
                _received.Clear();
                _answer = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            await _transmit.WriteAsync(Encoding.ASCII.GetBytes(query + "\r"), ct);
            var data = await _answer.Task.WaitAsync(Timeout, ct);
            return new RawResponse(data) { Success = true };
        }
        catch (Exception ex)
        {
            return new RawResponse { Success = false, ErrorMsg = ex.Message };
        }
        finally
        {
            _channel.Release();
        }
    }

    /// <summary>
    /// True while a block asked for through GetStreamAsync is still arriving.
    /// </summary>
    public bool IsDownloadingBlock { get; private set; }

    /// <summary>
    /// Asks for a file block ("D5,name,offset,size"): the stream returned grows as the meter's bytes
    /// arrive, until the block's size is in or CancelDownload is called; the link takes no other
    /// query meanwhile. Null when the query cannot be sent.
    /// </summary>
    public override async Task<Stream> GetStreamAsync(string query, CancellationToken ct)
    {
        await _channel.WaitAsync(ct);
        try
        {
            if (_transmit == null)
                await Open(ct);
            var stream = new MemoryStream();
            lock (_received)
            {
                _received.Clear();
                _answer = null;
                _download = stream;
                _downloadSize = int.TryParse(query.Split(',').Last(), out var size) ? size : 0;
                IsDownloadingBlock = true;
            }
            await _transmit.WriteAsync(Encoding.ASCII.GetBytes(query + "\r"), ct);
            return stream;
        }
        catch (Exception)
        {
            if (!EndDownload())
                _channel.Release();
            return null;
        }
    }

    public void CancelDownload() => EndDownload();

    private bool EndDownload()
    {
        lock (_received)
        {
            if (!IsDownloadingBlock)
                return false;
            _download = null;
            IsDownloadingBlock = false;
        }
        _channel.Release();
        return true;
    }

    private async Task Open(CancellationToken ct)
    {
        if (_transmit != null)
            return;
        await CrossBluetoothLE.Current.Adapter.ConnectToDeviceAsync(_device.Device, ct);
        var service = await _device.Device.GetServiceAsync(ServiceUUID, ct);
        _transmit = await service.GetCharacteristicAsync(TransmitUUID);
        _receive = await service.GetCharacteristicAsync(ReceiveUUID);
        _receive.ValueUpdated += Receive_ValueUpdated;
        await _receive.StartUpdatesAsync(ct);
        IsConnected = true;
    }

    private void Receive_ValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
    {
        var data = e.Characteristic.Value;
        lock (_received)
        {
            if (_download != null)
            {
                _download.Write(data, 0, data.Length);
                if (_download.Length >= _downloadSize)
                {
                    _download = null;
                    IsDownloadingBlock = false;
                    _channel.Release();
                }
                return;
            }
            _received.AddRange(data);
            if (data.Contains((byte)10) || data.Contains((byte)3))
                _answer?.TrySetResult(_received.ToArray());
        }
    }
}
