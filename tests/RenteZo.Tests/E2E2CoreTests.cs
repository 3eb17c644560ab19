/*
 * Exercises E2E2Core's double ratchet. Pair derives a sender and a receiver from two fresh ratchet
 * key pairs, each side passing its own key and user id first. Every message is encrypted and
 * decrypted with the same Ad.
 */
using System.Security.Cryptography;
using RenteZo.E2E;
using Xunit;

namespace RenteZo.Tests;

/// <summary>The double ratchet behind secret chat, between two users' static keys.</summary>
public class E2E2CoreTests
{
    static readonly string Ad = E2E2Core.Ad("u1", "u2");

    static (E2E2Core.State sender, E2E2Core.State receiver) Pair()
    {
        var (aPriv, aPub) = E2E2Core.GenRatchetPair();
        var (bPriv, bPub) = E2E2Core.GenRatchetPair();
        return (E2E2Core.InitSender(E2E2Core.RootSecret(aPriv, aPub, bPub, "u1", "u2"), bPub),
                E2E2Core.InitReceiver(E2E2Core.RootSecret(bPriv, bPub, aPub, "u2", "u1"), bPriv, bPub));
    }

    static string Open(E2E2Core.State st, (E2E2Core.Header h, string iv, string ct) m) => E2E2Core.Decrypt(st, m.h, m.iv, m.ct, Ad);

    [Fact]
    public void A_receiver_that_has_heard_nothing_has_no_sending_chain_to_encrypt_with()
    {
        var (_, receiver) = Pair();
        // The receiver has no sending chain until it decrypts a message, so Encrypt throws.
        Assert.Throws<InvalidOperationException>(() => E2E2Core.Encrypt(receiver, "hi", Ad));
    }

    [Fact]
    public void A_replayed_or_corrupted_message_fails_without_spending_the_next_ones_keys()
    {
        var (sender, receiver) = Pair();
        var m0 = E2E2Core.Encrypt(sender, "m0", Ad);
        var m1 = E2E2Core.Encrypt(sender, "m1", Ad);
        var m2 = E2E2Core.Encrypt(sender, "m2", Ad);
        Assert.Equal("m0", Open(receiver, m0));

        Assert.ThrowsAny<CryptographicException>(() => Open(receiver, m0));
        // After the replayed m0 fails, m1 still opens, so the failed attempt did not advance the
        // receiving chain.
        Assert.Equal("m1", Open(receiver, m1));

        // Swapping in a DH public key the receiver has not seen makes decryption fail, yet the
        // untouched m2 still decrypts afterwards.
        var unseenKey = m2 with { h = m2.h with { DhPublic = E2E2Core.GenRatchetPair().pubB64 } };
        Assert.ThrowsAny<CryptographicException>(() => Open(receiver, unseenKey));
        Assert.Equal("m2", Open(receiver, m2));
    }
}
