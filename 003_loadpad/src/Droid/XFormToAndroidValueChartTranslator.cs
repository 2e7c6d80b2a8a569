/*
 * Bridges a shared chart interface to a native Syncfusion SfChart through the DependencyService.
 * The static Chart must be assigned before construction, because the constructor's CreatePar scans
 * Chart.Behaviors for up to three ChartTrackballBehaviorExt instances (numbered 1–3) and a
 * zoom/pan behavior. tb1 is the main trackball, tb2 is the second marker used in cut mode, and tb3
 * is a third marker used only when App.Pad is set. Most methods place trackballs by pixel X, which
 * they get from a stored OADate time through GetPreviousTime. A positive X counts as on-screen,
 * and the fixed Y values are 10, 50 or 100.
 */
using Android.Content.Res;
using Com.Syncfusion.Charts;
using Com.Syncfusion.Charts.Enums;
using loadpad.Droid;
using loadpad.Plot;
using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib.Interfaces;
using Android.App;
using loadpad.Helpers;

[assembly: Xamarin.Forms.Dependency(typeof(loadpad.Droid.XFormToAndroidValueChartTranslator))]
namespace loadpad.Droid
{
	public class XFormToAndroidValueChartTranslator : IXFormToNativeValueChartTranslator
	{
		public static SfChart Chart;
		private ChartTrackballBehaviorExt tb1;
		public ChartTrackballBehaviorExt tb2;
		public ChartTrackballBehaviorExt tb3;
		/// <summary>
		/// Set by SetVisibility; the orientation and zoom updates do nothing while it is false.
		/// </summary>
		private bool TBvisible;

		private ChartZoomPanBehavior zoompanBh;

		public DateTime TbFirstTime
		{
			get
			{
				return tb1.TbTime;
			}
		}

		public DateTime TbSecondTime
		{
			get
			{
				return tb2.TbTime;
			}
		}

		public bool TbDenideToupdate
		{
			get
			{
				return tb1.DeniedToUpdate;
			}
			set
			{
				tb1.DeniedToUpdate = value;
			}
		}



		public XFormToAndroidValueChartTranslator()
		{
			CreatePar();
		}

		public void SetDeviceDescription(IPdoHeader header)
		{
			tb1.SetDeviceDescription(header);
			tb2.SetDeviceDescription(header);
		}

		public void RemoveChartTrackBalls()
		{
			{
				Chart.Behaviors.Remove(tb1);
				Chart.Behaviors.Remove(tb2);
				if (App.Pad)
				{
					Chart.Behaviors.Remove(tb3);
				}
				// Undoes the relay subscription made in AddChartTrackBalls, so repeated add/remove
				// cycles do not stack handlers.
				Xamarin.Forms.MessagingCenter.Unsubscribe<ChartTrackballBehaviorExt, Object[]>(this, "Index");
			}
		}

		/// <summary>
		///Use
		///Chart - Chart thats has not Chart Trackball  
		/// </summary>
		public void AddChartTrackBalls()
		{
			// Each trackball receives this translator before it is added to the chart.
			tb1.MainInterface(this);
			tb2.MainInterface(this);
			if (App.Pad)
			{
				tb3.MainInterface(this);
			}
			{
				Chart.Behaviors.Add(tb1);
				tb1.SetVisibility(true);
				Chart.Behaviors.Add(tb2);
				if (App.Pad)
				{
					Chart.Behaviors.Add(tb3);
				}
				// Relays every "Index" message from a trackball as "Index1" sent by this
				// translator, so shared code can subscribe without knowing the native behavior
				// type.
				Xamarin.Forms.MessagingCenter.Subscribe<ChartTrackballBehaviorExt, Object[]>(this, "Index", new Action<ChartTrackballBehaviorExt, Object[]>
					((ChartTrackballBehaviorExt page, Object[] Object) =>
					{
						Xamarin.Forms.MessagingCenter.Send<IXFormToNativeValueChartTranslator, Object[]>(this, "Index1", Object);
					}));
			}
		}

		public void UseStatisticTrackBall(bool useStatisticLabel)
		{
			tb1.UseStatisticTrackBall(useStatisticLabel);
			// The second trackball follows the statistic setting only in cut mode.
			if (tb2.cutOption)
			{
				tb2.UseStatisticTrackBall(useStatisticLabel);
			}
		}

		public void InvalidateChart()
		{
		}

		public void SetVisibility(bool visible)
		{
			TBvisible = visible;
			tb1.SetVisibility(visible);
		}

		public void TrackballLayoutUpdate()
		{
			try
			{
				// Nothing is redrawn unless tb1 is visible. Each trackball is re-shown at its
				// stored point after its layout updates. Any exception here is swallowed.
				if (tb1.IsVisible)
				{
					tb1.zoomChange = false;
					tb1.Hide();
					tb1.UpdateLayout();
					tb1.Show(tb1.GetPoint().X, tb1.GetPoint().Y);

					// tb2, and tb3 on a pad, are refreshed only in cut mode.
					if (tb2.cutOption)
					{
						tb2.zoomChange = false;

						tb2.UpdateLayout();
						tb2.Show(tb2.GetPoint().X, tb2.GetPoint().Y);
						if (App.Pad)
						{
							tb3.UpdateLayout();
							tb3.Show(tb3.GetPoint().X, tb3.GetPoint().Y);
						}
					}
				}
			}
			catch (Exception e)
			{
				
			}
		}

        public void tb1Touch()
        {
            tb1.Touch(tb1.GetPoint().X, tb1.GetPoint().Y);
        }

		public int PositionIndex()
		{
			return tb1.GetPositionIndex();
		}

		public int SecondPositionIndex()
		{
			return tb2.GetPositionIndex();
		}

		public void UpdateTrackBallAfterOrientChange()
		{
			// After rotation, each visible trackball is hidden and flagged changeIndex. It is then
			// re-shown on the UI thread at the X for its stored myTime, with Y 10. The portrait
			// and landscape branches make the same call.
			if (TBvisible)
			{
				if (tb1 != null && tb1.GetPoint().X > 0)
				{
					try
					{
						tb1.Hide();
						tb1.changeIndex = true;
						Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
						{
				if (Resources.System.Configuration.Orientation == Orientation.Portrait)
							{
							try
							{
								tb1.Show(tb1.GetPreviousTime(tb1.myTime), 10);
							}
							catch (Exception e)
							{

								App.Logger.WriteDebugLog("Exception in UpdateTrackBallAfterOrientChange", false);
							}

						}
						else if (Resources.System.Configuration.Orientation == Orientation.Landscape)
						{
							try
							{
								tb1.Show(tb1.GetPreviousTime(tb1.myTime), 10);
							}
							catch (Exception e)
							{
							}
						}
						});
					}
					catch (Exception ex)
					{
						Utilities.TrackError(ex);
					}
				}
				// tb2 also needs IsVisible here, and it is only re-shown when cutOption is set.
				if (tb2 != null && tb2.IsVisible && tb2.GetPoint().X > 0)
				{
					try
					{
						tb2.Hide();
						tb2.changeIndex = true;
						Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
						{
							if (tb2.cutOption)
							{
					if (Resources.System.Configuration.Orientation == Orientation.Portrait)
								{
									try
									{
										tb2.Show(tb2.GetPreviousTime(tb2.myTime), 10);
									}
									catch (Exception e)
									{
									
										App.Logger.WriteDebugLog("Exception in UpdateTrackBallAfterOrientChange", false);
									}
								}
								else if (Resources.System.Configuration.Orientation == Orientation.Landscape)
								{
									try
									{
										tb2.Show(tb2.GetPreviousTime(tb2.myTime), 10);
									}
									catch (Exception e)
									{
									}
								}
							}

						});
					}
					catch (Exception ex)
					{
						Utilities.TrackError(ex);
					}
				}

			}
		}

		public void UpdateSecondTrackBall()
		{
			tb2.Invalidate();
			tb2.Touch(tb2.GetPreviousTime(tb2.myTime), 10);
		}

		public int SetTrackBallFromTime(DateTime timeW, bool SecondTrackBall = false)
		{
			try
			{
				// Times earlier than the OLE Automation epoch, which give a negative OADate, are
				// not placed, and the method returns 0.
				if (timeW.ToOADate() >= 0)
				{
					if (!SecondTrackBall)
					{
						float pointX = tb1.GetPreviousTime(timeW.ToOADate());
						// X > 0 means the time maps onto the visible chart. Both previosTime and
						// myTime are updated so that later zoom and rotation updates restore this
						// position, and the method returns 1. Otherwise the trackball is hidden.
						if (pointX > 0)
						{
							tb1.previosTime = timeW.ToOADate();
							tb1.myTime = timeW.ToOADate();
							tb1.SetPoint(pointX, 10);
							tb1.Show(pointX, 10);
							return (1);
						}
						else
						{
							tb1.Hide();
						}
					}
					else
					{
						float pointX = tb2.GetPreviousTime(timeW.ToOADate());
						if (pointX > 0)
						{
							tb2.previosTime = timeW.ToOADate();
							tb2.myTime = timeW.ToOADate();
							tb2.SetPoint(pointX, 10);
							tb2.Show(pointX, 10);
							return (1);
						}
						else
						{
							tb2.Hide();
						}
					}
				}
			}
			catch
			{

			}
			return (0);


		}

		/// <summary>
		///Use
		///currentSPosition_n  - current absolits zoom postion
		/// </summary>
		public double setZoomPosition()
		{
			return tb1.AbsChartPosition(tb1.myTime);
		}

		/// <summary>
		/// Clears changeIndex and returns tb1's absolute position for myTime; the Time argument is
		/// not read.
		/// </summary>
		public double GetNowPosZoomPosition(double Time)
		{
			tb1.changeIndex = false;
			return tb1.AbsChartPosition(tb1.myTime);
		}




		public void UpdatePosAndScaleAfterPropertiChanged(double pos, double factor)
		{

			// Doubles are narrowed to float for the Syncfusion zoom call on the primary axis.
			// zoompanBh is null if CreatePar found no zoom/pan behavior.
			zoompanBh.ZoomToFactor(Chart.PrimaryAxis, (float)pos, (float)factor);

		}

		public void getTime()
		{
			// Saves the current times, which UpdateTrackBallAfterZoomingChange later restores from
			// previosTime.
			tb1.previosTime = (tb1.myTime);
			tb2.previosTime = (tb2.myTime);
		}



		/// <summary>
		///Use
		///zoomTrackBall
		///x - starte zoom pos  
		/// </summary>      
		public void UpdateTrackBallAfterZoomingChange(double pos, double factor)
		{
			if (!TBvisible)
			{
				return;
			}
			if ((tb1 != null))
			{
				try
				{
					tb1.changeIndex = true;
					tb1.zoomChange = true;
					// Waits 200 ms so the chart can apply the new zoom before positions are
					// converted. Returning false makes the timer fire only once. Each trackball is
					// re-touched at its saved time if that time is on-screen, and myTime is reset
					// to it either way.
					Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(200), (Func<bool>)(() =>
					{
							if (tb1.GetPreviousTime(tb1.previosTime) > 0)
						{
							tb1.Touch(tb1.GetPreviousTime(tb1.previosTime), 10);
						}
						tb1.myTime = (tb1.previosTime);

							// tb2 is restored only in cut mode when it already has a positive X.
							if (tb2.cutOption && tb2.GetPoint().X > 0)
						{
							if (tb2.GetPreviousTime(tb2.previosTime) > 0)
							{
								tb2.Touch(tb2.GetPreviousTime(tb2.previosTime), 10);
							}
							tb2.myTime = (tb2.previosTime);

						}
						return false;
					}
					));
				}
				catch (Exception er)
				{
					try
					{
						App.Logger.WriteDebugLog("UpdateTrackBallAfterZoomingChange error1 ", er, false);
						tb1.Show(tb1.GetPreviousTime(tb1.myTime), 10);
						tb1.UpdateL();
					}
					catch (Exception)
					{
						App.Logger.WriteDebugLog("UpdateTrackBallAfterZoomingChange error2 ", er, false);
					}

				}
			}
		}

		public void TrackballShow()
		{
			tb1.badSegment = true;

		// tb1 goes a third of the way across in portrait and a quarter in landscape. SetPoint gets
		// the integer quotient and Show gets the float one: for a width of 1000, those are 333 and
		// 333.33.
		if (Resources.System.Configuration.Orientation == Orientation.Portrait)
			{
				tb1.SetPoint(Chart.Width / 3, 50);
				tb1.Show(Chart.Width / 3f, 50);
			}
			else
			{
				tb1.SetPoint(Chart.Width / 4, 50);
				tb1.Show(Chart.Width / 4f, 50);
			}
		}

		public void UseCut()
		{
			tb1.cutOption = true;
			tb2.cutOption = true;
			if (App.Pad)
			{
				tb3.cutOption = true;
			}
			// Entering cut mode marks the right segment as bad, just as TrackballShow does for the
			// left one.
			tb2.badSegment = true;
		}

		public void TrackballCutShow()
		{
			UseCut();
			// The markers go at two thirds (portrait) or three quarters (landscape), with tb3
			// centred on a pad. For a width of 900 in portrait, tb2 is at 600 and tb3 at 450.
			if (Resources.System.Configuration.Orientation == Orientation.Portrait)
			{
				tb2.SetPoint(2 * Chart.Width / 3, 100);
				tb2.Show(2f * Chart.Width / 3f, 100);
				if (App.Pad)
				{
					tb3.SetPoint( Chart.Width / 2, 100);
					tb3.Show( Chart.Width / 2f, 100);

				}
			}
			else
			{
				tb2.SetPoint(3 * Chart.Width / 4, 100);
				tb2.Show(3f * Chart.Width / 4f, 100);
				if (App.Pad)
				{
					tb3.SetPoint(Chart.Width/2, 100);
					tb3.Show(Chart.Width / 2f, 100);

				}
			}
		}

		//Statistics
		public bool IsBadLeftSegment()
		{
			return (tb1.badSegment);
		}
		public bool IsBadRightSegment()
		{
			return (tb2.badSegment);
		}
		public int[] GetLeft()
		{
			return (tb1.LeftRight);
		}
		public int[] GetRight()
		{
			return (tb2.LeftRight);
		}

		public void TrackballHide()
		{
			try
			{
				if (tb1.IsVisible)
				{
					tb1.Hide();
				}
			}
			catch (Exception er)
			{
				App.Logger.WriteDebugLog("Exception in TrackballHide", false);

			}
		}

		public void TrackballCutHide()
		{
			try
			{
				// Clears cut mode on all trackballs but hides only tb2 and tb3; tb1 stays as it
				// is.
				tb1.cutOption = false;
				tb2.cutOption = false;
				tb2.Hide();
				if (App.Pad)
				{
					tb3.cutOption = false;
					tb3.Hide();
				}

			}
			catch (Exception e)
			{
				App.Logger.WriteDebugLog("TrackballCutHide error", e, false);
			}

		}




		/// <summary>
		///Use
		///chart - Chart thats has  Chart Trackball  
		/// </summary>
		public void CreatePar()
		{
			try
			{
				// Sorts the chart's behaviors by trackball number into tb1, tb2 and tb3. If Chart
				// is null or the loop throws, the error is only logged and the fields stay null.
				foreach (var bh in Chart.Behaviors)
				{
					if (bh is ChartTrackballBehaviorExt)
					{
						ChartTrackballBehaviorExt tb = (ChartTrackballBehaviorExt)bh;
						if (tb.NumofChartTrackBall == 1)
						{
							tb1 = tb;
						}
						else if (tb.NumofChartTrackBall == 2)
						{
							tb2 = tb;
						}
						else if (tb.NumofChartTrackBall == 3)
						{
							tb3 = tb;
						}
					}
					else if (bh is ChartZoomPanBehavior)
					{
						zoompanBh = (ChartZoomPanBehavior)bh;
					}
				}

			}
			catch (Exception er)
			{
				App.Logger.WriteDebugLog("Exception in CreatePar", false);
			}


		}

		public float GetCurrentValue(String deviceName)
		{
			if (tb1.ChartPointDictionary.ContainsKey(deviceName))
			{
				// Takes tb1's points for this device whose SeriesClassModel.Area is 1 and returns
				// the first one's ForceValue. It returns 0 when the device key or such a point is
				// missing.
				var points = tb1.ChartPointDictionary[deviceName].Where(point => (point.ChartDataPoint as SeriesClassModel).Area == 1);
				if (points.Count() == 0)
				{
					return 0;
				}
				return (points.First().ChartDataPoint as SeriesClassModel).ForceValue;

			}
			else return 0;
		}
	}
}
