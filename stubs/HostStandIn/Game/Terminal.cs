// Stand-in for the game's own terminal classes: Terminal (the ship's command line, credits and
// orders), TerminalNode (one reply), TerminalInputField (its screen text) and
// TerminalAccessibleObject (a level object with a terminal code). The terminal knows its buyable
// items and confirm/deny; anything else gets a plain "unknown command" reply.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
    /// <summary>The buyable item this node asks to confirm, or -1.</summary>
    public int buyItemIndex = -1;
}

public class TerminalInputField : MonoBehaviour
{
    public string text { get; set; } = "";
    public void SetTextWithoutNotify(string input) => text = input;
}

public class Terminal : NetworkBehaviour
{
    public TerminalInputField screenText = null!;
    public string currentText = "";
    public int textAdded, groupCredits, numberOfItemsInDropship;
    public bool terminalInUse;
    public Item[] buyableItemsList = Array.Empty<Item>();
    public List<int> orderedItemsFromTerminal = new();
    public PlaceableShipObject placeableObject = null!;
    public TerminalNode? currentNode;
    public PlayerControllerB? playerUsing;

    private void Start()
    {
        var trigger = GetComponent<InteractTrigger>();
        if (trigger != null) trigger.onInteract = BeginUsingTerminal;
    }

    public void BeginUsingTerminal(PlayerControllerB player)
    {
        if (terminalInUse) return;
        terminalInUse = true; playerUsing = player; player.inTerminalMenu = true;
        LoadNewNode(Node("Terminal ready. Type the name of an item to order it.", clear: true));
    }

    public void QuitTerminal(bool syncTerminalInUse = true)
    {
        if (playerUsing != null) playerUsing.inTerminalMenu = false;
        playerUsing = null; terminalInUse = false;
    }

    /// <summary>Reads the typed words (the last textAdded characters) and shows the node they lead to.</summary>
    public void OnSubmit()
    {
        if (!terminalInUse || textAdded <= 0) return;
        LoadNewNode(ParsePlayerSentence());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private TerminalNode ParsePlayerSentence()
    {
        var all = screenText.text;
        var sentence = all.Substring(Math.Max(0, all.Length - textAdded)).Trim().ToLowerInvariant();
        var pending = currentNode != null ? currentNode.buyItemIndex : -1;
        if (pending >= 0 && sentence.Length > 0 && "confirm".StartsWith(sentence)) return Buy(pending);
        if (pending >= 0 && sentence.Length > 0 && "deny".StartsWith(sentence)) return Node("Order cancelled.");
        var index = sentence.Length < 3 ? -1 : Array.FindIndex(buyableItemsList, item => item.itemName.ToLowerInvariant().StartsWith(sentence));
        if (index < 0) return Node("Unknown command: " + sentence);
        var order = Node($"You are ordering: {buyableItemsList[index].itemName} for {buyableItemsList[index].creditsWorth} credits.\nType CONFIRM or DENY.");
        order.buyItemIndex = index;
        return order;
    }

    private TerminalNode Buy(int index)
    {
        var item = buyableItemsList[index];
        if (groupCredits < item.creditsWorth) return Node("You cannot afford it.");
        orderedItemsFromTerminal.Add(index);
        SyncGroupCreditsClientRpc(groupCredits - item.creditsWorth, numberOfItemsInDropship + 1);
        return Node($"Ordered {item.itemName}. Your balance is {groupCredits} credits.");
    }

    private static TerminalNode Node(string text, bool clear = false)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = text + "\n"; node.clearPreviousText = clear;
        return node;
    }

    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        screenText.text = (node.clearPreviousText ? "" : screenText.text + "\n\n") + node.displayText + "\n\n";
        currentText = screenText.text; textAdded = 0;
    }

    const string CreditsMessage = "Terminal.Credits";

    /// <summary>Sets the balance, on the server and its clients; a negative count leaves the number of items in the dropship as it is.</summary>
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int itemsInShip)
    {
        groupCredits = newGroupCredits;
        if (itemsInShip >= 0) numberOfItemsInDropship = itemsInShip;
        if (!IsServer) return;
        foreach (var id in NetworkManager.Others) NetworkManager.Send(CreditsMessage, id, w => { w.WriteValueSafe(newGroupCredits); w.WriteValueSafe(itemsInShip); });
    }

    public override void OnNetworkSpawn()
    {
        if (!IsServer) NetworkManager.CustomMessagingManager.RegisterNamedMessageHandler(CreditsMessage, (_, reader) =>
        {
            reader.ReadValueSafe(out int credits); reader.ReadValueSafe(out int items);
            SyncGroupCreditsClientRpc(credits, items);
        });
    }

    /// <summary>The example host's typing: puts the text after the current screen and submits it; returns the reply (empty when nobody uses the terminal).</summary>
    public string Submit(string text)
    {
        if (!terminalInUse) return "";
        screenText.text = currentText + text; textAdded = text.Length;
        OnSubmit();
        return currentNode?.displayText ?? "";
    }
}

public class TerminalAccessibleObject : NetworkBehaviour
{
    public string objectCode = "";
    public void SetCodeTo(int codeIndex) => objectCode = RoundManager.Instance.possibleCodesForBigDoors[codeIndex];
}
