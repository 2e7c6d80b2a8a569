/*
 * Commands a device accepts, each returning an int. Starting a measurement has several variants:
 * plain, stream and flash, flash only, and partial stream and flash; the stop and flash-only start
 * commands take a DateTime. Flash commands cover reading the data size, streaming data from flash,
 * stopping that stream, and erasing with an EraseType scope. IBleDevice inherits all of these.
 */
using System;
using System.Collections.ObjectModel;
using loadpad.Helpers;

namespace loadpad.Interfaces
{
    public interface IBleCommand
    {
        int SendZeroMeasurementCommand();

        int SendCalibrateTheSensorCommand(short calibrationForce, byte aResolution);

        int SendStartMeasurementCommand();

        int SendStopMeasurementCommand(DateTime time);

        int SendSetFrequencyCommand(ushort frequency);

        int SendSaveCalibrationDataCommand();

        int SendSaveSensorPropertiesDataCommand(int val);

        int SendSetBLEPowerCommand(int powerValue);

        int SendSaveNameCommand(string name);

        int SendCalibrationCorrectionFactorCommand(int val);

        int SendAdvancedCalibrationCorrectionFactorCommand(ushort snum, int val);

        int SendSaveAdvancedCalibrationCorrectionFactorCommand();

        int UpdateSensorPropertiesCommand();

        int SendStartMeasurementStreamAndFlashCommand();

        int SendStartMeasurementFlashOnlyCommand(DateTime time);

        int SendStartMeasurementPartialStreamAndFlashCommand();

        int SendInsoleNamesCommand(ObservableCollection<IBleDevice> devices);

        //Non-lin
        int SendGetOBMStatusCommand();

        int SendStreamDataFromFlashCommand();

        int SendRequestDataSizeFromFlashCommand();

        /// <summary>
        /// EraseType values are not contiguous: All is 250, while Used is 1 and Last is 2.
        /// </summary>
        int SendEraseFlashCommand(EraseType type);

        int SendStopStreamDataFromFlashCommand();

        int SendEraseFirmwareCommand();
    }
}
