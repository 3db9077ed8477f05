using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using System.Net.Mail;
using VelriLia.Services;
using VelriLia.Models;
using VelriLia.ViewModels;

namespace VelriLia;

public partial class MainPage : ContentPage
{
}
