-- RALTAVIO database: every table that parts 003, 004 and 005 read or write.
-- Run once on master by 004's datacheck (one batch). Column order follows the code's ordinal reads.
CREATE DATABASE RALTAVIO;
USE RALTAVIO;

CREATE TABLE actions_table (
    actiondate datetime DEFAULT (getdate())
);

CREATE TABLE actionslog_table (
    ext nvarchar(255),
    name nvarchar(255),
    action nvarchar(255),
    actiontype nvarchar(255),
    actiondate datetime DEFAULT (getdate())
);

CREATE TABLE ad_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    ext nvarchar(255),
    title nvarchar(255) DEFAULT '',
    department nvarchar(255) DEFAULT '',
    company nvarchar(255) DEFAULT '',
    home nvarchar(255) DEFAULT '',
    pager nvarchar(255) DEFAULT '',
    mobile nvarchar(255) DEFAULT '',
    fax nvarchar(255) DEFAULT '',
    iphone nvarchar(255) DEFAULT '',
    manager nvarchar(255) DEFAULT '',
    office nvarchar(255) DEFAULT '',
    email nvarchar(255) DEFAULT '',
    telephone nvarchar(255) DEFAULT '',
    location nvarchar(255) DEFAULT '',
    name nvarchar(255) DEFAULT '',
    custom nvarchar(255) DEFAULT '',
    upn nvarchar(255) DEFAULT '',
    assistant nvarchar(255) DEFAULT '',
    secretary nvarchar(255) DEFAULT ''
);

CREATE TABLE calendar_table (
    ext nvarchar(255),
    event nvarchar(max),
    location nvarchar(max),
    startdate nvarchar(50),
    enddate nvarchar(50),
    ismeeting nvarchar(50),
    isallday nvarchar(50),
    isrecurring nvarchar(50),
    isonlinemeeting nvarchar(50),
    freebusy nvarchar(50),
    notes nvarchar(max)
);

CREATE TABLE callhistory_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    calldate datetime DEFAULT (getdate()),
    clid nvarchar(255),
    src nvarchar(255),
    dst nvarchar(255),
    dcontext nvarchar(255),
    channel nvarchar(255),
    dstchannel nvarchar(255),
    lastapp nvarchar(255),
    lastdata nvarchar(255),
    duration int,
    billsec int,
    disposition nvarchar(50),
    amaflags int,
    accountcode nvarchar(255),
    uniqueid nvarchar(max),
    userfield nvarchar(255),
    server nvarchar(255)
);

CREATE TABLE calls_table (
    channel nvarchar(255),
    callerid nvarchar(255),
    calleridname nvarchar(255),
    state nvarchar(50),
    extension nvarchar(255),
    seconds nvarchar(50),
    server nvarchar(255),
    context nvarchar(255),
    privilege nvarchar(255),
    account nvarchar(255),
    priority nvarchar(255),
    uniqueid nvarchar(255),
    linkid nvarchar(255)
);

CREATE TABLE chat_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    toext nvarchar(255),
    fromext nvarchar(255),
    msg nvarchar(max),
    msgtime datetime DEFAULT (getdate()),
    msgread bit DEFAULT 0
);

CREATE TABLE cidblockvisible_table (
    ext nvarchar(255),
    name nvarchar(255)
);

CREATE TABLE cidlookup_table (
    cid nvarchar(255),
    cidname nvarchar(255)
);

CREATE TABLE cucm_table (
    ipaddress nvarchar(255)
);

CREATE TABLE customobjects_table (
    number nvarchar(255),
    name nvarchar(255),
    devicetype nvarchar(50)
);

CREATE TABLE customorder_table (
    myext nvarchar(255),
    exten nvarchar(255),
    sorder int
);

CREATE TABLE customorderloc_table (
    myext nvarchar(255),
    exten nvarchar(255),
    location nvarchar(255),
    sorder int
);

CREATE TABLE customphonebook_table (
    localuser nvarchar(255),
    ext nvarchar(255),
    location nvarchar(255),
    locationtype nvarchar(50)
);

CREATE TABLE deployment_table (
    filename nvarchar(255),
    filever nvarchar(50),
    filedata image
);

CREATE TABLE deploymentinfo_table (
    clientver nvarchar(255),
    whatsnew nvarchar(max),
    productkey nvarchar(255),
    mycompany nvarchar(255),
    cenddate nvarchar(255),
    clc nvarchar(255)
);

CREATE TABLE devices_table (
    server nvarchar(255),
    devicetype nvarchar(50),
    number nvarchar(255),
    name nvarchar(255),
    dial nvarchar(255)
);

CREATE TABLE DI_MC_table (
    name nvarchar(255),
    ip nvarchar(255),
    port nvarchar(50)
);

CREATE TABLE DI_Medical_ptTable (
    ext nvarchar(255),
    room nvarchar(255),
    bed nvarchar(255),
    ptlname nvarchar(255),
    ptfname nvarchar(255),
    ptid nvarchar(255)
);

CREATE TABLE dialmatchvlan_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    dialmatch nvarchar(255),
    alerttype nvarchar(255),
    ipstart nvarchar(255),
    alertuser nvarchar(255),
    message nvarchar(max)
);

CREATE TABLE excluded_table (
    ext nvarchar(255),
    exttoexclude nvarchar(255)
);

CREATE TABLE excludedeg_table (
    ext nvarchar(255),
    location nvarchar(255)
);

CREATE TABLE excludedlco_table (
    ext nvarchar(255),
    exttoexclude nvarchar(255)
);

CREATE TABLE forwards_table (
    forwardfrom nvarchar(255),
    forwardto nvarchar(255),
    expires datetime
);

CREATE TABLE globalab_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    primaryphone nvarchar(255),
    name nvarchar(255),
    category nvarchar(255),
    company nvarchar(255),
    email nvarchar(255),
    email2 nvarchar(255),
    addr1 nvarchar(255),
    addr2 nvarchar(255),
    city nvarchar(255),
    state nvarchar(255),
    zip nvarchar(50),
    country nvarchar(255),
    firstname nvarchar(255),
    lastname nvarchar(255),
    title nvarchar(255),
    department nvarchar(255),
    ipphone nvarchar(255),
    mobile nvarchar(255),
    home nvarchar(255),
    pager nvarchar(255),
    fax nvarchar(255),
    manager nvarchar(255),
    office nvarchar(255),
    location nvarchar(255),
    notes nvarchar(1000),
    custom1 nvarchar(255),
    custom2 nvarchar(255),
    custom3 nvarchar(255),
    custom4 nvarchar(255),
    custom5 nvarchar(255),
    custom6 nvarchar(255),
    custom7 nvarchar(255),
    custom8 nvarchar(255),
    custom9 nvarchar(255),
    custom10 nvarchar(255),
    updated bit DEFAULT 0
);

CREATE TABLE globalabpermissions_table (
    ext nvarchar(255)
);

CREATE TABLE globalphonebook_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    phone nvarchar(255),
    name nvarchar(255),
    phonetype nvarchar(255),
    category nvarchar(255),
    company nvarchar(255),
    address nvarchar(max),
    email nvarchar(255)
);

CREATE TABLE heartbeat_table (
    exten nvarchar(255),
    lastbeat datetime DEFAULT (getdate()),
    notes nvarchar(max),
    version nvarchar(255),
    platform nvarchar(255)
);

CREATE TABLE huntstatus_table (
    name nvarchar(255),
    number nvarchar(255),
    CallsAbandoned nvarchar(50) DEFAULT '0',
    CallsActive nvarchar(50) DEFAULT '0',
    CallsBusyAttempts nvarchar(50) DEFAULT '0',
    CallsInProgress nvarchar(50) DEFAULT '0',
    CallsRingNoAnswer nvarchar(50) DEFAULT '0',
    HuntListInService nvarchar(50) DEFAULT '0',
    MembersAvailable nvarchar(50) DEFAULT '0',
    CallsQueued nvarchar(50) DEFAULT '0',
    LineGroupMembersAvailable nvarchar(50) DEFAULT '0',
    LongestCallWaitingInQueue nvarchar(50) DEFAULT '0',
    MaxQueueDepthExceeded nvarchar(50) DEFAULT '0',
    MaxQueueWaitTimerExceeded nvarchar(50) DEFAULT '0',
    QueueCallsAbandoned nvarchar(50) DEFAULT '0',
    QeueCallsRingNoAnswer nvarchar(50) DEFAULT '0'
);

CREATE TABLE lyncusers_table (
    uri nvarchar(255),
    ccotherphone nvarchar(255)
);

CREATE TABLE manualdevices_table (
    number nvarchar(255),
    name nvarchar(255)
);

CREATE TABLE meetme_table (
    channel nvarchar(255),
    cidnum nvarchar(255),
    cidname nvarchar(255),
    uniqueid nvarchar(255),
    meetme nvarchar(255),
    usernum nvarchar(50),
    status nvarchar(50)
);

CREATE TABLE MelleTec_ptTable (
    ext nvarchar(255)
);

CREATE TABLE messages_table (
    messid nvarchar(255),
    subject nvarchar(255),
    messfile image
);

CREATE TABLE notes_table (
    ext nvarchar(255),
    notes nvarchar(max)
);

CREATE TABLE onpagegroups_table (
    name nvarchar(255),
    description nvarchar(255)
);

CREATE TABLE operations_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    operation nvarchar(50),
    server nvarchar(255),
    exten nvarchar(255),
    destination nvarchar(255),
    operationdate datetime DEFAULT (getdate()),
    sep nvarchar(255) DEFAULT ''
);

CREATE TABLE otherext_table (
    ext nvarchar(255),
    otherext nvarchar(255)
);

CREATE TABLE paginggroups_table (
    type nvarchar(50),
    ext nvarchar(255),
    name nvarchar(255)
);

CREATE TABLE pagingvlan_table (
    name nvarchar(255),
    vlan nvarchar(255)
);

CREATE TABLE parked_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    server nvarchar(255),
    exten nvarchar(255),
    channel nvarchar(255),
    timeout nvarchar(50),
    callerid nvarchar(255),
    calleridname nvarchar(255),
    parktime datetime DEFAULT (getdate())
);

CREATE TABLE parkedfor_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    callerid nvarchar(255),
    calleridname nvarchar(255),
    parkedby nvarchar(255),
    parktime datetime DEFAULT (getdate()),
    parkedforname nvarchar(255),
    parkedforext nvarchar(255),
    lastupdate datetime DEFAULT (getdate()),
    channel nvarchar(255)
);

CREATE TABLE pendingtransfer_table (
    channel nvarchar(255),
    tempchannel nvarchar(255)
);

CREATE TABLE pforsettings_table (
    licensecount nvarchar(255),
    version nvarchar(255)
);

CREATE TABLE pforusage_table (
    lastdate datetime DEFAULT (getdate())
);

CREATE TABLE phonemessage911_table (
    ext nvarchar(255),
    name nvarchar(255)
);

CREATE TABLE phonemessages_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    toext nvarchar(255),
    toname nvarchar(255),
    fromext nvarchar(255),
    fromname nvarchar(255),
    phoneip nvarchar(255),
    title nvarchar(255),
    message nvarchar(max),
    prompt nvarchar(255),
    directoryname nvarchar(255),
    directorynumber nvarchar(255),
    soundfile nvarchar(255),
    messagetype nvarchar(50),
    messagetime datetime DEFAULT (getdate())
);

CREATE TABLE phonemessageshistory_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    toext nvarchar(255),
    toname nvarchar(255),
    fromext nvarchar(255),
    fromname nvarchar(255),
    phoneip nvarchar(255),
    title nvarchar(255),
    message nvarchar(max),
    prompt nvarchar(255),
    directoryname nvarchar(255),
    directorynumber nvarchar(255),
    soundfile nvarchar(255),
    messagetype nvarchar(50),
    messagetime datetime DEFAULT (getdate())
);

CREATE TABLE pictures_table (
    ext nvarchar(255),
    pic image
);

CREATE TABLE picturespermissions_table (
    ext nvarchar(255)
);

CREATE TABLE pt_table (
    actiondate datetime DEFAULT (getdate())
);

CREATE TABLE redirectrules_table (
    redtype nvarchar(50),
    redfrom nvarchar(255),
    redto nvarchar(255)
);

CREATE TABLE redirectusers_table (
    ext nvarchar(255)
);

CREATE TABLE registeredphones_table (
    ext nvarchar(255),
    name nvarchar(255),
    ipaddr nvarchar(255),
    httpd nvarchar(50),
    reg nvarchar(255)
);

CREATE TABLE ringgroups (
    server nvarchar(255)
);

CREATE TABLE runningclients_table (
    platform nvarchar(255),
    pk nvarchar(255),
    cname nvarchar(255),
    ver nvarchar(255)
);

CREATE TABLE script_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    ext nvarchar(255),
    hunt nvarchar(255),
    script nvarchar(max)
);

CREATE TABLE security_table (
    ext nvarchar(255),
    password nvarchar(255),
    slevel nvarchar(50),
    notes nvarchar(255),
    groupname nvarchar(255)
);

CREATE TABLE securitygroups_table (
    groupname nvarchar(255),
    CID nvarchar(50),
    FWD nvarchar(50),
    TRANSFER nvarchar(50)
);

CREATE TABLE servers_table (
    server nvarchar(255)
);

CREATE TABLE settings_table (
    name nvarchar(100) NOT NULL UNIQUE,
    value nvarchar(250)
);

CREATE TABLE sharedlines_table (
    name nvarchar(255),
    address nvarchar(255),
    ext nvarchar(255),
    primaryext nvarchar(255)
);

CREATE TABLE speeddial_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    exten nvarchar(255),
    number nvarchar(255),
    category nvarchar(255),
    notes nvarchar(max),
    name nvarchar(255),
    email nvarchar(255)
);

CREATE TABLE status_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    exten nvarchar(255),
    name nvarchar(255),
    status nvarchar(50),
    notes nvarchar(max) DEFAULT '',
    returndate nvarchar(255) DEFAULT ''
);

CREATE TABLE tapilocations_table (
    location nvarchar(255),
    startnum bigint,
    endnum bigint
);

CREATE TABLE tapinames_table (
    ext nvarchar(255),
    name nvarchar(255)
);

CREATE TABLE TAPMessages_table (
    messageid uniqueidentifier DEFAULT (newid()),
    messagetime datetime DEFAULT (getdate()),
    toext nvarchar(255),
    message nvarchar(max),
    accepted bit DEFAULT 0,
    attempts int DEFAULT 0,
    messagetype nvarchar(50),
    unit nvarchar(255),
    room nvarchar(255),
    bed nvarchar(255),
    event nvarchar(255),
    webserverip nvarchar(255),
    webserverport nvarchar(50)
);

CREATE TABLE tempdeploymentinfo_table (
    clientver nvarchar(255),
    whatsnew nvarchar(max),
    productkey nvarchar(255),
    mycompany nvarchar(255),
    cenddate nvarchar(255),
    clc nvarchar(255)
);

CREATE TABLE temprimary_table (
    address nvarchar(255),
    primaryext nvarchar(255)
);

CREATE TABLE treatashunt_table (
    ext nvarchar(255)
);

CREATE TABLE treatasshared_table (
    ext nvarchar(255),
    controlphone nvarchar(255)
);

CREATE TABLE unifiedstatus_table (
    ext nvarchar(255),
    name nvarchar(255),
    status nvarchar(255),
    statusDetail nvarchar(255),
    source nvarchar(255),
    note nvarchar(max),
    rawData nvarchar(max),
    lastUpdate datetime DEFAULT (getdate())
);

CREATE TABLE usage_table (
    ext nvarchar(255),
    pcname nvarchar(255),
    lastdate datetime DEFAULT (getdate())
);

CREATE TABLE voicemail_table (
    extension nvarchar(255),
    server nvarchar(255),
    vmnew nvarchar(50),
    vmold nvarchar(50)
);

CREATE TABLE xmppstatus_table (
    jid nvarchar(255),
    presence nvarchar(50),
    status nvarchar(255),
    lastdate datetime DEFAULT (getdate()),
    xml nvarchar(max)
);
