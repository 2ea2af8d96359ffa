// Stand-in for the USB drawer controller's driver wrapper, which is not to be had here.
// It simulates one controller that is always present, with the rows, PINs, firmware version
// and unlock mode set in the fields at the top of the class, and only the members that the
// keypad program calls. Unlocked latches lock again by themselves after a few seconds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DrawerDriverWrapper
{
    public enum EventCode
    {
        FAULT_EVENT,
        TIMED_DRAWER_OPEN,
        TIMED_LATCH_INTERMEDIATE,
        TIMED_LATCH_SAFE_UNLOCKED,
        TIMED_LATCH_CLOSED,
        LATCH_ERROR,
        DRAWER_OPENED,
        DRAWER_CLOSED,
        LATCH_UNLOCKED,
        LATCH_LOCKED
    }

    public enum e_device_change
    {
        DBT_DEVNODES_CHANGED = 0x0007,
        DBT_CONFIGCHANGED = 0x0018,
        DBT_DEVICEARRIVAL = 0x8000,
        DBT_DEVICEREMOVECOMPLETE = 0x8004
    }

    public enum AuthStatus { INVALID_PIN, VALID_NORMAL_PIN, VALID_PIN_PHARMACY, VALID_PIN_MASTER }

    public enum UnlockDrawerResultCode { SUCCESS, BATTERY_TOO_LOW, DRAWER_BUSY, INVALID_DRAWER_ROW }

    public enum EnterPharmacyResultCode { SUCCESS, BATTERY_TOO_LOW, DRAWER_BUSY }

    public struct RowStatus
    {
        public bool latchUnlocked;
        public bool rowInstalled;
        public bool configError;
        public bool drawer1Open;
        public bool drawer2Open;
        public bool drawer3Open;
        public bool drawerSingleOpen;
    }

    public class EventInfo
    {
        public EventCode eventCode;
        public int faultCode;
    }

    public class DrawerTimeoutException : Exception
    {
    }

    public class DrawerDriverWrapper
    {
        // The simulated controller
        private int _firmwareVersion = 4;                           // 4 and up: the controller checks PINs itself
        private bool[] _installedRows = { true, true, true };       // row N is item N-1
        private string[] _pins = { "1234", "2345" };
        private string _pharmacyPin = "3456";
        private string _masterPin = "6543";
        private int _unlockMode = 0;                                // 1: a PIN unlocks all rows at once
        private int _latchOpenMilliseconds = 4000;

        private const int StoredPinLength = 7;

        private RowStatus[] _rows;

        public event Action<EventInfo> EventOrFault;

        private DrawerDriverWrapper()
        {
            _rows = _installedRows.Select(installed => new RowStatus { rowInstalled = installed }).ToArray();
        }

        public static DrawerDriverWrapper CreateInstance()
        {
            return new DrawerDriverWrapper();
        }

        public static void RegisterForDeviceNotifications(IntPtr windowHandle, bool allDevices)
        {
        }

        public e_device_change InterpretDeviceChange(int wParam, IntPtr lParam)
        {
            return (e_device_change)wParam;
        }

        public bool connect()
        {
            return true;
        }

        public void disconnect()
        {
        }

        public int GetFirmwareVersion()
        {
            return _firmwareVersion;
        }

        public List<RowStatus> GetDrawerStatus()
        {
            lock (_rows)
            {
                return _rows.ToList();
            }
        }

        public AuthStatus AuthenticatePin(string pin)
        {
            string stored = Stored(pin);

            if (stored == GetMasterPin())
            {
                return AuthStatus.VALID_PIN_MASTER;
            }

            if (stored == GetPharmacyPin())
            {
                return AuthStatus.VALID_PIN_PHARMACY;
            }

            return GetAllPins().Contains(stored) ? AuthStatus.VALID_NORMAL_PIN : AuthStatus.INVALID_PIN;
        }

        public List<string> GetAllPins()
        {
            return _pins.Select(Stored).ToList();
        }

        public string GetPharmacyPin()
        {
            return Stored(_pharmacyPin);
        }

        public string GetMasterPin()
        {
            return Stored(_masterPin);
        }

        public int GetUnlockMode()
        {
            return _unlockMode;
        }

        public int UnlockDrawerRow(int row)
        {
            if (row < 1 || row > _rows.Length || !_rows[row - 1].rowInstalled)
            {
                return (int)UnlockDrawerResultCode.INVALID_DRAWER_ROW;
            }

            UnlockLatch(row - 1);
            return (int)UnlockDrawerResultCode.SUCCESS;
        }

        public int UnlockAllDrawerRows()
        {
            UnlockInstalledRows();
            return (int)UnlockDrawerResultCode.SUCCESS;
        }

        public int EnterPharmacyMode()
        {
            UnlockInstalledRows();
            return (int)EnterPharmacyResultCode.SUCCESS;
        }

        // PINs are stored padded to seven characters with trailing '0'
        private static string Stored(string pin)
        {
            return pin.PadRight(StoredPinLength, '0');
        }

        private void UnlockInstalledRows()
        {
            for (int i = 0; i < _rows.Length; i++)
            {
                if (_rows[i].rowInstalled)
                {
                    UnlockLatch(i);
                }
            }
        }

        // The latch reports itself unlocked from the device's thread, then locks again after a while
        private void UnlockLatch(int index)
        {
            SetLatch(index, true);

            Task.Run(async () =>
            {
                Raise(EventCode.LATCH_UNLOCKED);
                await Task.Delay(_latchOpenMilliseconds);
                SetLatch(index, false);
                Raise(EventCode.LATCH_LOCKED);
            });
        }

        private void SetLatch(int index, bool unlocked)
        {
            lock (_rows)
            {
                _rows[index].latchUnlocked = unlocked;
            }
        }

        private void Raise(EventCode code)
        {
            EventOrFault?.Invoke(new EventInfo { eventCode = code });
        }
    }
}
