/*
 * Each test seeds or clears Chat_Mapping_Master, then runs the assignment procedure for a visitor
 * session. It checks which agent row comes back and whether the mapping table gained a row. Tests
 * share one database, so every test resets the table before it relies on its contents.
 */
using System.Data;

// OMNI_ASSIGN_CHAT, called as ChatHub calls it, through the SQL Server stand-in.
public class AssignTests
{
    static DataTable Assign(string session)
    {
        // The procedure's first result set is the answer. It has one row carrying the agent's
        // session, connection, PID and FirstFBMsgFlag, or no rows when nothing can be assigned.
        return Backend.Query("exec dbo.OMNI_ASSIGN_CHAT 'chat','shop.example','" + session + "'");
    }

    static void Agents()
    {
        Backend.Exec("DELETE FROM Chat_Mapping_Master; DELETE FROM Client_chat_Login");
        // A1 holds one visitor session (S1) and B1 holds none. The rows with a NULL Sessionid are
        // not counted as sessions by the expectations below.
        Backend.Exec(@"INSERT INTO Chat_Mapping_Master (AgentSessionid, Sessionid, CreateDate, Agent_Connectionid, Agent_name) VALUES
            ('A1', NULL, '2026-01-01 09:00', 'ac1', 'alice'), ('A1', 'S1', '2026-01-01 09:05', 'ac1', 'alice'),
            ('B1', NULL, '2026-01-01 09:10', 'bc1', 'bob')");
    }

    [Fact]
    public void New_session_goes_to_the_agent_with_fewest_sessions()
    {
        Agents();
        DataTable row = Assign("S2");
        // S2 goes to B1 because B1 has zero sessions against A1's one.
        Assert.Equal("B1", row.Rows[0]["AgentSessionid"]);
        Assert.Equal("bc1", row.Rows[0]["Agent_Connectionid"]);
        Assert.Equal(7, row.Rows[0]["PID"]);
        Assert.Equal(0, row.Rows[0]["FirstFBMsgFlag"]);
        // Once S2 is assigned, both agents hold one session, and the test expects S3 to go to A1.
        Assert.Equal("A1", Assign("S3").Rows[0]["AgentSessionid"]);
    }

    [Fact]
    public void Assigned_session_keeps_its_agent()
    {
        Agents();
        Assert.Equal("A1", Assign("S1").Rows[0]["AgentSessionid"]);
        // Asking again for an already mapped session returns its agent without inserting a second
        // mapping row.
        Assert.Equal(1, Backend.Query("SELECT 1 FROM Chat_Mapping_Master WHERE Sessionid = 'S1'").Rows.Count);
    }

    [Fact]
    public void No_agent_no_row()
    {
        Backend.Exec("DELETE FROM Chat_Mapping_Master");
        // With no agent rows, the procedure returns an empty table and inserts nothing.
        Assert.Equal(0, Assign("S1").Rows.Count);
        Assert.Equal(0, Backend.Query("SELECT 1 FROM Chat_Mapping_Master").Rows.Count);
    }
}
