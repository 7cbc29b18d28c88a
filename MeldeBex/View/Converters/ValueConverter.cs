/*
 * Turns binding values into Visibility, popup placement, button text or brushes, choosing the
 * result from the string passed as the converter parameter. Keys driven by a bool are tested
 * first. The remaining keys read fields of an IPrinterItem value, and any key that matches nothing
 * gives null. The static overload handles only the two alert icon colour keys.
 */
using System;
using System.Windows;
using System.Windows.Data;
using MeldeBex.TextResources;
using BrisaLin;

namespace MeldeBex.View.Converters
{
    public class ValueConverter : IValueConverter
    {
        public static object Convert(object value, Type targetType, object parameter)
        {
            if (value is IPrinterItem)
            {
                switch (parameter as string)
                {
                    case "StatusIconSecondary":
                        // Looked up by key in the application resources, so these brush keys must
                        // be defined there.
                        return Application.Current.Resources["AlertIconSecondaryColor"];
                    case "StatusIconPrimary":
                        return Application.Current.Resources["AlertIconPrimaryColor"];
                    default:
                        break;
                }
            }
            return null;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The parameter must not be null, since Equals is called on it. For these keys a null
            // or non-bool value leaves the element Visible.
            if (parameter.Equals("SearchPatternMatches") || parameter.Equals("DiscoverySearchPatternMatches")
                || parameter.Equals("InstalledStatusIconVisibility") || parameter.Equals("UpdateStatusIconVisibility")
                || parameter.Equals("AllowPCLM") || parameter.Equals("AllowV4") || parameter.Equals("AllowV3") || parameter.Equals("AllowIPP"))
            {
                bool? visible = value as bool?;
                if (visible.HasValue)
                {
                    if (visible.Value)
                    {
                        return Visibility.Visible;
                    }
                    else
                    {
                        return Visibility.Collapsed;
                    }
                }
                return Visibility.Visible;
            }

            // Inverted: true collapses the element, and false or a missing value shows it.
            if (parameter.Equals("FetchingStateVisibility"))
            {
                bool? visible = value as bool?;
                if (visible.HasValue && visible.Value)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }

            // Only an actual true shows the element; false, null or a non-bool value collapses it.
            if (parameter.Equals("InstallStateVisibility"))
            {
                bool? visible = value as bool?;
                if (visible.HasValue && visible.Value)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }

            // True opens the popup at the mouse pointer; anything else places it to the right of
            // its target.
            if (parameter.Equals("PopupPlacements"))
            {
                bool? visible = value as bool?;
                if (visible.HasValue && visible.Value)
                {
                    return System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                }
                else
                {
                    return System.Windows.Controls.Primitives.PlacementMode.Right;
                }
            }

            // From here on, a value that is not an IPrinterItem returns null for every key.
            if (value is IPrinterItem printerItem)
            {
                switch (parameter as string)
                {
                    case "UpdateBtnAuto":
                        // Without a recommended driver the label gets the admin-password prefix,
                        // giving IDS_ADMIN_PASSWORD_REQUIRED followed by IDS_UPDATE.
                        if (printerItem.installedDriverPDLQueueData.RecommendedDriverFound)
                        {
                            return TextResources.TextResources.IDS_UPDATE;
                        }
                        else
                        {
                            return TextResources.TextResources.IDS_ADMIN_PASSWORD_REQUIRED + TextResources.TextResources.IDS_UPDATE;
                        }
                    case "QuickInstallBtnAuto":
                        if (printerItem.installedDriverPDLQueueData.RecommendedDriverFound)
                        {
                            return TextResources.TextResources.IDS_QUICK_INSTALL;
                        }
                        else
                        {
                            return TextResources.TextResources.IDS_ADMIN_PASSWORD_REQUIRED + TextResources.TextResources.IDS_QUICK_INSTALL;
                        }
                    case "RepairBtnAuto":
                        // Repair depends on whether the process is elevated, not on the driver
                        // data.
                        return App.IsAppRunningAsAdmin ? TextResources.TextResources.IDS_REPAIR : TextResources.TextResources.IDS_ADMIN_PASSWORD_REQUIRED + TextResources.TextResources.IDS_REPAIR;
                    case "ShieldIconVisibility":
                        // The shield shows in exactly the cases where the update and quick-install
                        // labels get the admin prefix.
                        return printerItem.installedDriverPDLQueueData.RecommendedDriverFound ? Visibility.Collapsed : Visibility.Visible;
                    case "RepairShieldIconVisibility":
                        return App.IsAppRunningAsAdmin ? Visibility.Collapsed : Visibility.Visible;
                    case "PrinterItemHostname":
                        return printerItem.deviceInfo.DNSAddress;
                    case "PrinterItemIpAddress":
                        return printerItem.deviceInfo.IPAddress;
                    case "PrinterItemHostNameVisibility":
                        if (string.IsNullOrEmpty(printerItem.deviceInfo.DNSAddress))
                        {
                            return Visibility.Collapsed;
                        }
                        else
                        {
                            return Visibility.Visible;
                        }
                    case "PrinterItemIpAddressVisibility":
                        if (string.IsNullOrEmpty(printerItem.deviceInfo.IPAddress) || printerItem.deviceInfo.IPAddress.Equals(printerItem.deviceInfo.DNSAddress))
                        {
                            return Visibility.Collapsed;
                        }
                        else
                        {
                            return Visibility.Visible;
                        }
                    case "PrinterItemQueueNames":
                        // The queue-name and capabilities rows hide when their string is null or
                        // empty.
                        if (string.IsNullOrEmpty(printerItem.QueueNames))
                        {
                            return Visibility.Collapsed;
                        }
                        else
                        {
                            return Visibility.Visible;
                        }
                    case "PrinterItemCapabilities":
                        if (string.IsNullOrEmpty(printerItem.Capabilities))
                        {
                            return Visibility.Collapsed;
                        }
                        else
                        {
                            return Visibility.Visible;
                        }
                    default:
                        break;
                }
            }
            return null;
        }

        /// <summary>
        /// Bindings using this converter must be one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
