/*
 * Holds shared static values and two helpers used by the app's controls. GetLocationAsync asks for
 * when-in-use location permission, takes the last known position or else a fresh high-accuracy
 * fix, and returns its text with decimal commas turned into points, or null on denial, no position
 * or any exception. SetItems turns each DataTable row into an Item; LandevikEntry.LoadList feeds
 * these to its list, and its filter matches against Item.Search.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;

namespace SolteDex
{
    static class GF
    {
        static internal PridaRen.PolyData Pold = new PridaRen.PolyData();
        static internal double FontSizeTitle = 14;
        static internal double FontSizeSubTitle = 10;
        #region LOCATION
        internal static async Task<string> GetLocationAsync()
        {
            try
            {
                var permissionStatus = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                if (permissionStatus != PermissionStatus.Granted)
                    permissionStatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();

                if (permissionStatus == PermissionStatus.Granted)
                {
                    var location = await Geolocation.GetLastKnownLocationAsync();
                    if (location == null)
                    {
                        location = await Geolocation.GetLocationAsync(new GeolocationRequest
                        {
                            DesiredAccuracy = GeolocationAccuracy.High,
                            Timeout = TimeSpan.FromSeconds(30)
                        });
                    }
                    if (location != null)
                    {
                        // Under a culture with a decimal comma the text holds numbers such as
                        // "48,85", and this turns each into "48.85"; a comma followed by a space
                        // is not matched, since a digit must follow it.
                        string pattern = @"-?\d+,\d+";
                        return Regex.Replace(location.ToString(), pattern, m => m.Value.Replace(',', '.'));
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erreur lors de l'obtention de la localisation: " + ex.Message);
                return null;
            }
        }
        #endregion
        #region LIST
        /// <summary>
        /// Columns are found by name first, with positions as fallback: Title comes from "Title" or
        /// else the first column. Description comes from "Description" or else the second column,
        /// unless that column's name starts with "__" or it holds byte arrays.
        /// </summary>
        public static List<Item> SetItems(DataTable dataTable)
        {
            List<Item> ItemList = new List<Item>();
            int i = 0;
            Item Item;
            foreach (DataRow dr in dataTable.Rows)
            {
                Item = new Item
                {
                    Title = PridaRen.General.Isnull(dr.Table.Columns.Contains("Title") ? dr["Title"] : dr[0], "").ToString(),
                    Description = PridaRen.General.Isnull(
                        dr.Table.Columns.Contains("Description")
                            ? dr["Description"]
                            : (dr.Table.Columns.Count > 1
                                ? (dr.Table.Columns[1].ColumnName.StartsWith("__") || dr.Table.Columns[1].DataType == typeof(byte[])
                                    ? ""
                                    : dr[1])
                                : ""), "").ToString()
                };

                // Search joins the raw texts with a "Ð" separator and then appends a
                // RemoveDiacritics copy of Title-Description, so the entry filter can match either
                // form; Title "A" with Description "B" starts it as "AÐBÐ".
                Item.Search = Item.Title + "Ð" + Item.Description + "Ð";
                Item.Search += PridaRen.General.RemoveDiacritics(Item.Title + "-" + Item.Description);
                if (dr.Table.Columns.Contains("IMAGE") && dr["IMAGE"] != DBNull.Value)
                    Item.Img = ImageSource.FromStream(() => new MemoryStream((byte[])dr["IMAGE"]));

                // Without an "ID" column the title doubles as the key, so duplicate titles give
                // duplicate ids.
                Item.id = dr.Table.Columns.Contains("ID") ? $"{dr["ID"]}" : Item.Title;
                ItemList.Add(Item);
                i++;
            }
            return ItemList;
        }
        #endregion
    }
}
