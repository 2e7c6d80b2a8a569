/*
 * Interface through which shared code drives a platform chart: showing and hiding a first and a
 * second trackball and a cut, setting zoom position and updating layout after orientation or zoom
 * changes. SetTrackBallFromTime moves a trackball to a given time and returns an int index,
 * PositionIndex and SecondPositionIndex report trackball positions, and TbFirstTime and
 * TbSecondTime report their times. GetLeft and GetRight return int arrays, and GetCurrentValue
 * returns a float for a named device.
 */
using System;
using CommonLib.Interfaces;

namespace loadpad
{
    public interface IXFormToNativeValueChartTranslator
    {
        DateTime TbFirstTime { get; }

        DateTime TbSecondTime { get; }

        bool TbDenideToupdate { get; set; }

        void TrackballShow();

        double setZoomPosition();

        void TrackballHide();

        void TrackballCutShow();

        void TrackballCutHide();

        int[] GetLeft();

        int[] GetRight();

        bool IsBadLeftSegment();

        void SetDeviceDescription(IPdoHeader header);

        void UseStatisticTrackBall(bool useStatisticLabel);

        bool IsBadRightSegment();

        void UpdateTrackBallAfterOrientChange();

        void UpdateTrackBallAfterZoomingChange(double pos, double factor);

        void SetVisibility(bool visible);

        void UseCut();

        int PositionIndex();

        int SecondPositionIndex();

        int SetTrackBallFromTime(DateTime timeW, bool SecondTrackBall = false);

        void InvalidateChart();

        void TrackballLayoutUpdate();

        void RemoveChartTrackBalls();

        void AddChartTrackBalls();

        void getTime();

        void UpdatePosAndScaleAfterPropertiChanged(double position, double ZoomFactor);

        void UpdateSecondTrackBall();

        void tb1Touch();

        float GetCurrentValue(string deviceName);
    }
}
