/*
 * Window for the renewal dialog, bound to the RenewalViewModel it is given.
 */
using System.Windows;
using PubgRecoilController.ViewModels;

namespace PubgRecoilController.Views;

public partial class RenewalWindow : Window
{
    public RenewalWindow(RenewalViewModel model)
    {
        InitializeComponent();
        DataContext = model;
    }
}
