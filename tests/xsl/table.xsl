<?xml version="1.0" encoding="utf-8"?>
<!-- XML table plug-in: one row per serialized LDAP user. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/">
    <Users>
      <xsl:for-each select="ArrayOfLdapObject/LdapObject/LdapUser">
        <User login="{Properties/uid}" mail="{Properties/mail}" />
      </xsl:for-each>
    </Users>
  </xsl:template>
</xsl:stylesheet>
