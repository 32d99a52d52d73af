/*
 * Each method checks one platform permission and asks the user only when it is not already
 * granted. They are async void, so a caller cannot await the prompt or read the outcome; the
 * status is used only to decide whether to ask. Notifications asks for PostNotifications only on
 * Android 33 or later and does nothing elsewhere.
 */
using System;
using static Microsoft.Maui.ApplicationModel.Permissions;

namespace SolteDex
{
    static class Permission
    {
        public static async void Camera()
        {
            PermissionStatus status = await CheckStatusAsync<Camera>();
            if (status != PermissionStatus.Granted)
                status = await RequestAsync<Camera>();
        }

        public static async void NetworkState()
        {
            PermissionStatus status = await CheckStatusAsync<NetworkState>();
            if (status != PermissionStatus.Granted)
                status = await RequestAsync<NetworkState>();
        }

        public static async void CalendarRead()
        {
            PermissionStatus status = await CheckStatusAsync<CalendarRead>();
            if (status != PermissionStatus.Granted)
                status = await RequestAsync<CalendarRead>();
        }

        public static async void Notifications()
        {
            if (OperatingSystem.IsAndroidVersionAtLeast(33))
            {
                PermissionStatus status = await CheckStatusAsync<PostNotifications>();
                if (status != PermissionStatus.Granted)
                    status = await RequestAsync<PostNotifications>();
            }
        }
    }
}
