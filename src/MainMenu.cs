/*
 * Switches the main menu between its home panel and the two music lists, and handles the menu's
 * buttons. The static Show and Hide methods toggle the holders so that one of the home panel, the
 * play list or the editor list is visible. When a list opens, they first clear the selection in
 * both lists. Button handlers pass user input on to Game, NetworkMessageHandler, DecisionMenu,
 * Purchaser and Network. The static instance is set in Awake, so the static methods need the menu
 * to exist first, except SetNetworkConnectionState, which checks for it.
 */
using UnityEngine;
using UnityEngine.UI;

public class MainMenu : MonoBehaviour
{
    public Transform mainMenuHolder;
    public Transform musicListHolder;
    public Transform musicEditorListHolder;
    public Transform uiUserNameHolder;

    public InputField uiUserNameInputField;

    public Button uiNetworkConnection;

    /// <summary>
    /// The last MainMenu to run Awake; the static methods act on it.
    /// </summary>
    static MainMenu instance;

    ///// INTERFACE

    public static void ShowMusicList()
    {
        // Both selections are cleared so that neither list keeps an info panel for music chosen
        // earlier.
        MusicEditorList.instance.ClearSelectedMusic();
        MusicList.instance.ClearSelectedMusic();

        instance.musicListHolder.gameObject.SetActive(true);
        instance.musicEditorListHolder.gameObject.SetActive(false);
        instance.mainMenuHolder.gameObject.SetActive(false);
    }

    public static void HideMusicList()
    {
        instance.musicListHolder.gameObject.SetActive(false);
        instance.musicEditorListHolder.gameObject.SetActive(false);
        instance.mainMenuHolder.gameObject.SetActive(true);
    }

    public static void ShowMusicEditorList()
    {
        MusicEditorList.instance.ClearSelectedMusic();
        MusicList.instance.ClearSelectedMusic();

        instance.musicListHolder.gameObject.SetActive(false);
        instance.musicEditorListHolder.gameObject.SetActive(true);
        instance.mainMenuHolder.gameObject.SetActive(false);
    }

    public static void HideMusicEditorList()
    {
        instance.musicListHolder.gameObject.SetActive(false);
        instance.musicEditorListHolder.gameObject.SetActive(false);
        instance.mainMenuHolder.gameObject.SetActive(true);
    }

    public static void ShowUserNameRequest()
    {
        instance.uiUserNameHolder.gameObject.SetActive(true);
    }

    public static void HideUserNameRequest()
    {
        instance.uiUserNameHolder.gameObject.SetActive(false);
    }

    /////////////////////////////////////////////////
    /// NETWORK

    public static void SetNetworkConnectionState(bool online)
    {
        if (instance == null)
            return;

        // The reconnect button can be clicked only while offline, and ClickOnNetworkConnection
        // also does nothing unless the state is disconnected.
        instance.uiNetworkConnection.interactable = !online;
    }

    /////// buttons

    //////////////////////////////////////////////////////////////////////
    ////////////////////////////// PUBLIC ////////////////////////////////

    public void ClickOnMusicListButton()
    {
        ShowMusicList();
    }

    public void ClickOnMusicEditorListButton()
    {
        ShowMusicEditorList();
    }

    public void ClickOnBackToMenuButton()
    {
        musicListHolder.gameObject.SetActive(false);
        musicEditorListHolder.gameObject.SetActive(false);
        mainMenuHolder.gameObject.SetActive(true);
    }

    public void ClickOnUserNameAcceptButton()
    {
        // Removing spaces makes a name made only of spaces count as empty; the name sent and
        // stored is the text as typed, spaces included.
        if (uiUserNameInputField.text.Replace(" ", string.Empty) == string.Empty)
        {
            Game.ShowWarning("Please enter your valid username.", null);
            return;
        }

        NetworkMessageHandler.Network_RequestRegister(uiUserNameInputField.text);
        Game.SetUserName(uiUserNameInputField.text);
    }

    public void ClickOnRemoveADsButton()
    { 
        // While ads can still be shown, the player is offered the no-ads purchase, which starts
        // only if the decision is accepted.
        if (Game.CanShowAds())
        {
            DecisionMenu.Show("To continue development this game, we need your support in form of ADs." +
                             "\nIf you want to help us much more and remove ADs as reward, you can purchase no-ads package that will remove every ADs in this game.",
                             () =>
                             {
                                 Purchaser.BuyNonConsumable(); //no ads pack
                             }, null);
        }
        else
            Game.ShowWarning("You already own no-ads package.", null);
    }

    public void ClickOnExitButton()
    {
        Application.Quit();
    }

    public void ClickOnNetworkConnection()
    {
        if (Network.GetConnectionState() != Network.ConnectionState.disconnected)
            return;

        // The waiting screen opens before the reconnect so that it covers the attempt.
        WaitingScreen.Show("Network_InitialConnection");
        Network.ReconnectToServer();
    }

    //////////////////////////////////////////////////////////////////////
    ////////////////////////////// UNITY /////////////////////////////////

    void Awake()
    {
        instance = this;
    }
}
