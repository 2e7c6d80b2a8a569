/*
 * Draws a foot outline and overlays a coloured diamond for each sensor zone whose force reaches
 * the device's threshold. Assigning Device sets the side image and visibility. SetForces then
 * clears previous markers and, for multi-sensor devices, maps each sensor index to a foot area
 * according to the device's MultiSensorLayout, picks that area's zone colour and adds a
 * proportionally placed BoxView to ParentLayout. Single-sensor devices instead recolour and show
 * ContactImage. The indexed overload bounds-checks a position in a data list and clears the view
 * when it falls outside.
 */
using CommonLib.Classes;
using CommonLib.Interfaces;

using loadpad.Helpers;

using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad.Components
{
    public partial class Footprint : ContentView
    {
        private IPdoDeviceDescription device;
        private LeftRightEnum leftRight;

        public Footprint()
        {
            InitializeComponent();
        }

        public IPdoDeviceDescription Device
        {
            get => device;
            set
            {
                // A null device is stored but leaves the side image and visibility as they were.
                device = value;
                if (device != null)
                {
                    LeftRight = device.LeftRight;
                    // This runs after the LeftRight assignment, so it overrides the visibility
                    // that setter chose: a Left device with one sensor ends up hidden.
                    IsVisible = device.SensorCount > 1;
                }
            }
        }

        public LeftRightEnum LeftRight
        {
            get => leftRight;
            set
            {
                leftRight = value;
                // Any side value other than the three handled falls to default and changes
                // nothing.
                switch (leftRight)
                {
                    default:
                        break;
                    case LeftRightEnum.Left:
                        FootImage.Source = "foot_l.png";
                        IsVisible = true;
                        break;
                    case LeftRightEnum.Right:
                        FootImage.Source = "foot_r.png";
                        IsVisible = true;
                        break;
                    case LeftRightEnum.None:
                        FootImage.Source = "";
                        IsVisible = false;
                        break;
                }
            }
        }

        public Color ContactImageColor
        {
            get => ContactImage.Color;
            set => ContactImage.Color = value;
        }

        /// <summary>
        /// Removes every zone marker added by SetForces and hides the single-sensor contact image,
        /// leaving the foot outline in place.
        /// </summary>
        public void Clear()
        {
            ContactImage.IsVisible = false;
            ParentLayout.Children.Clear();
        }

        public void SetForces(IMeasurementData data)
        {
            // A hidden view does nothing here, so any earlier markers stay until Clear is called.
            if (IsVisible)
            {
                // Each call redraws from scratch, so markers never pile up across samples.
                Clear();
                if (Device == null) return;
                // The threshold is looked up by device name, and the same value gates the whole
                // sample here and each sensor below.
                var minThreshold = FileListClass.FLC.InsoleDataDictionary[Device.DeviceName].Threshold;
                // Markers are added only when IsOverThreshold holds for the sample; otherwise the
                // view stays cleared.
                if ((Device != null) && data.IsOverThreshold(minThreshold))
                {
                    if (Device.SensorCount == 1)
                    {
                        this.ContactImageColor = Device.TotalColor;
                        this.ContactImage.IsVisible = data.IsOverThreshold(minThreshold);
                    }
                    else
                    {
                        var visibleAreas = new List<VisibleArea>();
                        // Layouts 1 and 2 run heel-to-toe and toe-to-heel. With three sensors on
                        // layout 1, sensors 0, 1 and 2 become heel, midfoot and forefoot, while
                        // two sensors skip the midfoot. For example, a threshold of 10 and forces
                        // 12, 5, 30 give heel and forefoot. Layouts 5 and 4 use medial, lateral
                        // and heel in different sensor orders. Any other layout adds no area, so
                        // the method returns below without drawing.
                        switch (Device.MultiSensorLayout)
                        {
                            case 1:
                                if (data.GetForce(0) >= minThreshold) { visibleAreas.Add(VisibleArea.Heel); };
                                if (Device.SensorCount == 2)
                                {
                                    if (data.GetForce(1) >= minThreshold) { visibleAreas.Add(VisibleArea.Forefoot); };
                                }
                                else
                                {
                                    if (data.GetForce(1) >= minThreshold) { visibleAreas.Add(VisibleArea.Midfoot); };
                                    if (data.GetForce(2) >= minThreshold) { visibleAreas.Add(VisibleArea.Forefoot); };
                                }
                                break;
                            case 2:
                                if (data.GetForce(0) >= minThreshold) { visibleAreas.Add(VisibleArea.Forefoot); };
                                if (Device.SensorCount == 2)
                                {
                                    if (data.GetForce(1) >= minThreshold) { visibleAreas.Add(VisibleArea.Heel); };
                                }
                                else
                                {
                                    if (data.GetForce(1) >= minThreshold) { visibleAreas.Add(VisibleArea.Midfoot); };
                                    if (data.GetForce(2) >= minThreshold) { visibleAreas.Add(VisibleArea.Heel); };
                                }
                                break;
                            case 5:
                                if (data.GetForce(0) >= minThreshold) { visibleAreas.Add(VisibleArea.Medial); };
                                if (data.GetForce(1) >= minThreshold) { visibleAreas.Add(VisibleArea.Lateral); };
                                if (data.GetForce(2) >= minThreshold) { visibleAreas.Add(VisibleArea.Heel); };
                                break;
                            case 4:
                                if (data.GetForce(0) >= minThreshold) { visibleAreas.Add(VisibleArea.Heel); };
                                if (data.GetForce(1) >= minThreshold) { visibleAreas.Add(VisibleArea.Medial); };
                                if (data.GetForce(2) >= minThreshold) { visibleAreas.Add(VisibleArea.Lateral); };
                                break;
                        }
                        if (visibleAreas.Count == 0) return;
                        for (int i = 0; i < visibleAreas.Count; i++)
                        {
                            var area = visibleAreas[i];
                            var color = Color.Default;
                            Rectangle rectangle;
                            // In layouts 1, 2 and 4 the zone colour follows the sensor that fed
                            // the area; for example, layout 2 with three sensors takes the heel
                            // colour from PdoZones[2]. Medial and Lateral always use zones 1 and 2
                            // whatever the layout.
                            switch (area)
                            {
                                case VisibleArea.Heel:
                                    if (Device.MultiSensorLayout == 2)
                                    {
                                        if (Device.SensorCount == 3)
                                            color = Device.PdoZones[2].ZoneColor;
                                        else
                                            color = Device.PdoZones[1].ZoneColor;
                                    }
                                    else
                                    {
                                        color = Device.PdoZones[0].ZoneColor;
                                    }

                                    // Bounds are fractions of the layout because the flags are
                                    // All: centred horizontally, 0.75 down, 10% wide and 20% tall.
                                    // Midfoot and forefoot move up to 0.5 and 0.25.
                                    rectangle = new Rectangle(0.5, 0.75, 0.1, 0.2);
                                    break;
                                case VisibleArea.Midfoot:
                                    color = Device.PdoZones[1].ZoneColor;
                                    rectangle = new Rectangle(0.5, 0.5, 0.1, 0.2);
                                    break;
                                case VisibleArea.Forefoot:
                                    if (Device.MultiSensorLayout == 2)
                                    {
                                        color = Device.PdoZones[0].ZoneColor;
                                    }
                                    else if (Device.SensorCount == 3)
                                    {
                                        color = Device.PdoZones[2].ZoneColor;
                                    }
                                    else
                                    {
                                        color = Device.PdoZones[1].ZoneColor;
                                    }

                                    rectangle = new Rectangle(0.5, 0.25, 0.1, 0.2);
                                    break;
                                case VisibleArea.Lateral:
                                    color = Device.PdoZones[2].ZoneColor;
                                    // Lateral and medial sit at forefoot height, on a left foot
                                    // shifted left to 0.42 and right to 0.58 of the width; a right
                                    // foot has them the other way round.
                                    rectangle = new Rectangle(LeftRight == LeftRightEnum.Right ? 0.58 : 0.42, 0.25, 0.1, 0.2);
                                    break;
                                case VisibleArea.Medial:
                                    color = Device.PdoZones[1].ZoneColor;
                                    rectangle = new Rectangle(LeftRight == LeftRightEnum.Right ? 0.42 : 0.58, 0.25, 0.1, 0.2);
                                    break;
                                default:
                                    rectangle = new Rectangle(.5, .5, .1, .2);
                                    break;
                            }


                            // Rotating the box by 45 degrees draws each zone as a diamond.
                            BoxView item = new BoxView
                            {
                                Color = color,
                                Rotation = 45,
                                IsVisible = true
                            };

                            AbsoluteLayout.SetLayoutBounds(item, rectangle);
                            AbsoluteLayout.SetLayoutFlags(item, AbsoluteLayoutFlags.All);
                            this.ParentLayout.Children.Add(item);
                        }
                    }
                }
            }
        }

        public void SetForces(IDataList data, long index)
        {
            // An index outside 0..Count-1, such as -1, clears the markers instead of reading data;
            // unlike the other overload, this clear runs even when the view is hidden.
            if (index > -1 && index < data.Count)
            {
                SetForces(data[index]);
            }
            else
            {
                Clear();
            }
        }
    }
}
