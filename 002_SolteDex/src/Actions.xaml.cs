/*
 * Page listing the current user's open actions, requeried from the database each time it appears
 * and bound to the collection view.
 */
using System.Data;

namespace SolteDex;

public partial class Actions : ContentPage
{
    public Actions()
	{
		InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Init();
    }


    //*****************************************************************
    /// <summary>
    /// Charge les actions non soldées de l'utilisateur courant dans la liste.
    /// </summary>
    //*****************************************************************
    public void Init()
    {
        DataTable? data = GF.Pold.GetDataQuery("SELECT * FROM Actions WHERE UTILISATEUR = USER AND ISNULL(SOLDE, 0) = 0");
        // On a null result the list keeps its previous items rather than being cleared.
        if(data != null)
        {
            cv.ItemsSource = GF.SetItems(data);
        }

    }
}
