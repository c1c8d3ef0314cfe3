<?xml version="1.0" encoding="utf-8"?>
<!-- Search through the Ext-Query extension: the users that have a mail address. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:ext="Ext-Query">
  <xsl:template match="/">
    <LdapObjects>
      <xsl:copy-of select="ext:Search('ou=people,dc=example,dc=org', '(mail=*)')/ArrayOfLdapObject/LdapObject" />
    </LdapObjects>
  </xsl:template>
</xsl:stylesheet>
